/*
 * Reads XML into a tree of IStorageProvider nodes. XmlStorageNodeReader walks an XmlReader, opens
 * a child key for each nested element and hands each element's attributes to _DeserializeObject.
 * That method either builds a registered custom object through XmlCustomSerialization or turns the
 * type, value and src attributes into typed node values, metadata or linked files. Linked paths
 * are resolved by _GetFileFromUri, and nested storagenode files are read by a second reader into
 * the same node. Every constructor suspends StoreFlusher and Close resumes it, so each reader must
 * be closed once. File-based readers first validate the XML and can restore it from a ".lkg" copy.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Text;
using ValsaVio.Diagnostics;
using System.Collections;




namespace ValsaVio.Client
{
    /// <summary>
    /// Keeps a process-wide registry of element names and custom types, plus the attribute bag that
    /// custom objects fill and read.
    /// </summary>
    public class XmlCustomSerialization
    {

        #region support serialization for arbitrary custom objects
        /// <summary>
        /// Holds both directions in one table: string name keys map to Type values, and Type keys
        /// map to the registered name string.
        /// </summary>
        private static Hashtable _objectTypeRegistry = new Hashtable();

        [Flags]
        public enum Flags
        {
            None = 0x0,
            /// <summary>
            /// Registers the name with a trailing "_", so GetObjectType matches any element named
            /// like "Name_anything" by stripping the part after the last underscore.
            /// </summary>
            UniqueSuffix = 0x01,
            /// <summary>
            /// Includes the UniqueSuffix bit (value 0x03), so a CompactSerialization registration
            /// also gets the "_" suffix.
            /// </summary>
            CompactSerialization = UniqueSuffix | 0x02,
        }

        /// <summary>
        /// The reader constructs an implementer through its public constructor taking a bool,
        /// passes true, then calls Deserialize with every attribute of the element.
        /// </summary>
        public interface ISerializable
        {
            void Serialize(Attributes attributes);
            void Deserialize(Attributes attributes);
        }

        /// <summary>
        /// Maps attribute names to string values; ToXmlString renders the entries as the attributes
        /// of one element.
        /// </summary>
        public class Attributes : System.Collections.Hashtable
        {

            public void AddAttribute(string attributeStr)
            {
                // Splits on every '=', so "w=10" gives key "w" and value "10", while a value that
                // itself contains '=' yields more than two parts and fails the REQUIRE.
                string[] pair = attributeStr.Split('=');
                CONSTRAINT.REQUIRE(pair.Length == 2, "invalid attribute format");
                // Hashtable.Add throws on a key already present, unlike the indexer setter, which
                // overwrites.
                this.Add(pair[0], pair[1]);
            }

            /// <summary>
            /// Hides the Hashtable object indexer so callers always get strings back.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    // A missing key reads as "" rather than null, so callers cannot tell an absent
                    // attribute from an empty one.
                    object ret = base[key];
                    if (ret == null)
                        return "";
                    else
                        return ret.ToString();
                }
                set
                {
                    // Stores the ToString text, so a null value throws here instead of being
                    // stored.
                    base[key] = value.ToString();
                }
            }

            /// <summary>
            /// Null and "" both map to 0; any other text goes to Convert, which throws
            /// FormatException on non-numeric input and OverflowException when the value is out of
            /// range.
            /// </summary>
            static public int ToInt32(string value) { return (value != null && value != "") ? Convert.ToInt32(value) : 0; }
            static public long ToInt64(string value) { return (value != null && value != "") ? Convert.ToInt64(value) : 0; }

            /// <summary>
            /// Produces a self-closing element, e.g. tag "pt" holding x=1 gives &lt;pt x="1"/&gt;;
            /// attribute order follows Hashtable enumeration, not insertion order.
            /// </summary>
            public string ToXmlString(string tag)
            {
                StringBuilder sb = new StringBuilder("<");
                sb.Append(tag);
                foreach (DictionaryEntry de in this)
                {
                    sb.Append(' ');
                    sb.Append(de.Key.ToString());
                    sb.Append("=\"");        
                    sb.Append(de.Value.ToString());
                    sb.Append('"');
                }
                sb.Append("/>");
                return sb.ToString();
            }
        }

        public static void RegisterObjectType(string nodeName, Type type, Flags flags)
        {
            // With UniqueSuffix, "Point" is stored as "Point_".
            string realNodeName = (flags & Flags.UniqueSuffix) != 0 ? nodeName + "_" : nodeName;
            // The existence check looks up the unsuffixed nodeName, and registration is skipped
            // only when that lookup already resolves to a type.
            if (GetObjectType(nodeName) == null)
            {
                // Both directions are written together, so the name-to-type and type-to-name
                // entries stay paired.
                _objectTypeRegistry.Add(realNodeName, type);
                _objectTypeRegistry.Add(type, realNodeName);
            }
        }
        public static Type GetObjectType(string nodeName)
        {
            // Strips everything after the last underscore unless the underscore is the final
            // character. For example, "Point_7" has pos 5, so Remove(6, 1) gives "Point_", while
            // "Point_" and "Point" stay as they are.
            int pos = nodeName.LastIndexOf('_');
            if (pos != -1 && pos < (nodeName.Length - 1))
                nodeName = nodeName.Remove(pos + 1, nodeName.Length - pos - 1);
            // Names with no registration give null, which _DeserializeObject treats as a plain,
            // non-custom element.
            return _objectTypeRegistry[nodeName] as Type;
        }
        #endregion

    }
    /// <summary>
    /// Fills an IStorageProvider tree from XML and loads linked bitmaps, files, ZZML data and
    /// nested storagenode documents, depending on SerializationSettings.
    /// </summary>
    public class XmlStorageNodeReader : StorageNodeReader
    {
        /// <summary>
        /// Makes the first element read map onto the node passed to ReadNode instead of opening a
        /// child named after it.
        /// </summary>
        private enum DeserializationState
        {
            Initialize,
            Reading
        }

        /// <summary>
        /// Default file name for a linked storage node, used when a src of "." is expanded or when
        /// ReadNode is given a base directory.
        /// </summary>
        private const string _DEFAULT_STORAGENODE_LINK_ = "storagenode.xml";
        private XmlReader _reader;
        /// <summary>
        /// Resolves node base directories in _GetFileFromUri and is handed on to nested readers.
        /// </summary>
        private Storage _store = null;
        /// <summary>
        /// Static lazily built table shared by all instances, mapping lowercase type names to the
        /// DESER_ constants in _DeserializeObject.
        /// </summary>
        private static Hashtable typeHash = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reader">The source reader from which to read nodes</param>
        public XmlStorageNodeReader(XmlReader reader, Storage store, StorageNodeSerializationSettings settings)
        {
            // Each constructor suspends the flusher, and only Close resumes it, so suspend and
            // resume stay balanced only if every instance is closed exactly once.
            StoreFlusher.Suspend();
            this.SerializationSettings = settings;
            _reader = reader;
            _store = store;
        }
        ~XmlStorageNodeReader()
        {
            // Close sets _reader to null, so this finalizer check fails for any reader that was
            // never closed.
            CONSTRAINT.REQUIRE(_reader == null, "You must call Close() on instances of XmlStorageNodeReader");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">The path from which to read xml nodes</param>
        public XmlStorageNodeReader(string fileName, Storage store, StorageNodeSerializationSettings settings)
        {
            StoreFlusher.Suspend();
            this.SerializationSettings = settings;
            // May create the file's directory and overwrite an unparsable file with its ".lkg"
            // copy before opening it.
            _reader = _CreateXmlReader(fileName);
            _store = store;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source">The stream from which to read xml nodes</param>
        public XmlStorageNodeReader(Stream source, Storage store, StorageNodeSerializationSettings settings)
        {
            StoreFlusher.Suspend();
            this.SerializationSettings = settings;
            // Stream input gets no validation or last-known-good fallback.
            _reader = _CreateXmlReader(source);
            _store = store;
        }

        /// <summary>
        /// Close the reader
        /// </summary>
        public override void Close()
        {
            // A second Close finds _reader null and throws, and then the flusher is not resumed a
            // second time.
            _reader.Close();
            _reader = null;
            StoreFlusher.Resume();
        }


        public void ReadNode(IStorageProvider node, string fromBaseDir)
        {
            // Points the storage hint at fromBaseDir\storagenode.xml for the duration of the read.
            // If ReadNode throws, the previous hint is not restored.
            string oldHint = Storage._GetStorageHint(node);
            Storage._SetStorageHint(node, fromBaseDir + @"\" + _DEFAULT_STORAGENODE_LINK_);
            ReadNode(node);
            Storage._SetStorageHint(node, oldHint);

        }

        /// <summary>
        /// Read an XML storage node
        /// </summary>
        /// <param name="node">The node to which to read xml nodes</param>
        public override void ReadNode(IStorageProvider node)
        {
            // Example: <root a="1"><child type="int" value="5"/></root> applies a="1" as metadata
            // on node itself, then opens key "child", sets it to 5 and, since it is empty, steps
            // back to node; root's EndElement then moves to node.Parent.
            DeserializationState state = DeserializationState.Initialize;
            IStorageProvider current = node;
            while(_reader.Read())
            {
                switch(_reader.NodeType)
                {
                    case XmlNodeType.Text:
                        // Element text only fills a node that has no value yet, so a value
                        // attribute takes priority and only the first text run is kept; CDATA
                        // sections are ignored below.
                        if(current.Value == null)
                            current.Value = _reader.Value;
                        break;
                    case XmlNodeType.Element:
                        // Element names are decoded by XmlConvert.DecodeName, so encoded sequences
                        // such as "_x0020_" become the original characters in key names.
                        if(state == DeserializationState.Reading)
                            current = current.OpenKey(XmlConvert.DecodeName(_reader.LocalName));
                        // Elements with neither attributes nor content only open the key;
                        // _DeserializeObject returns the same node it is given, so current does
                        // not move.
                        if(_reader.HasAttributes || !_reader.IsEmptyElement)
                            current = _DeserializeObject(current, _reader);
                        // Empty elements produce no EndElement, so the step back to the parent
                        // happens here.
                        if(_reader.IsEmptyElement)
                            current = current.Parent;
                        state = DeserializationState.Reading;
                        break;

                    case XmlNodeType.EndElement:
                        // Each EndElement climbs one level; the end tag of the first element moves
                        // to the starting node's parent.
                        current = current.Parent;
                        break;


                    case XmlNodeType.Attribute:
                        break;
                    case XmlNodeType.CDATA:
                        break;
                    case XmlNodeType.Comment:
                        break;
                    case XmlNodeType.Notation:
                        break;
                    case XmlNodeType.ProcessingInstruction:
                        break;
                    case XmlNodeType.Whitespace:
                        break;
                    default:
                        break;
                }
                // Stops once the walk climbs above a root node whose Parent is null; otherwise
                // reading continues until the reader reaches the end of input.
                if(current == null)
                    break;
            }
        }

        
        /// <summary>
        /// Reads every attribute of the current element and applies it to node as a custom object,
        /// a typed value, a rename, a storage hint or metadata, then returns node unchanged as the
        /// cursor.
        /// </summary>
        private IStorageProvider _DeserializeObject(IStorageProvider node, XmlReader reader)
        {
            IStorageProvider result = node;

            // Indices for the switch below; any name missing from typeHash maps to DESER_UNKNOWN
            // and falls to the default case.
            const int DESER_UNKNOWN = -1;
            const int DESER_BOOLEAN = 0;
            const int DESER_BITMAP = 1;
            const int DESER_CACHENODE = 2;
            const int DESER_DATE = 3;
            const int DESER_DOUBLE = 4;
            const int DESER_DELEGATE = 5;
            const int DESER_FILE = 6;
            const int DESER_FLOAT = 7;
            const int DESER_INT = 8;
            const int DESER_LONG = 9;
            const int DESER_STORAGENODE = 10;
            const int DESER_SHORT = 11;
            const int DESER_TIMESPAN = 12;
            const int DESER_ZZML = 13;
            const int DESER_STRING = 14;


            // maps type names to an enum value for switch statement
            // (caller must lower case string first)
            if(typeHash == null)
            {
                // The table is filled as a local and assigned only when complete; capacity 32 with
                // load factor 0.5 holds all fifteen names.
                Hashtable hash = new Hashtable(32, 0.5f);
            
                hash.Add("boolean", DESER_BOOLEAN);
                hash.Add("bitmap", DESER_BITMAP);
                hash.Add("cachenode", DESER_CACHENODE);
                hash.Add("date", DESER_DATE);
                hash.Add("double", DESER_DOUBLE);
                hash.Add("delegate", DESER_DELEGATE);
                hash.Add("file", DESER_FILE);
                hash.Add("float", DESER_FLOAT);
                hash.Add("int", DESER_INT);
                hash.Add("long", DESER_LONG);
                hash.Add("storagenode", DESER_STORAGENODE);
                hash.Add("short", DESER_SHORT);
                hash.Add("timespan", DESER_TIMESPAN);
                hash.Add("zzml", DESER_ZZML);
                hash.Add("string", DESER_STRING);


                typeHash = hash;
            }

            IStorageProvider current = node;
            long refreshSeconds = 0;
            string src = null;
            string sync = null;
            string strType = null;       
            string strValue = null;
            string refresh = null;

            // The reader is still on the element here, so this is the element's name, matched with
            // the underscore-suffix stripping of GetObjectType.
            Type serializableType = XmlCustomSerialization.GetObjectType(reader.Name);
            XmlCustomSerialization.Attributes serializableAttributes = null;
            // For a custom type, every attribute goes into the bag, and none is treated as type,
            // value, name or metadata.
            if (serializableType != null) serializableAttributes = new XmlCustomSerialization.Attributes();

            // Resets to the element before the attribute walk, so it starts from the first
            // attribute even if the reader was left on an attribute.
            reader.MoveToElement(); //Moves the reader back to the element node.

            // iterate over all attributes for current element
            while(reader.MoveToNextAttribute())
            {
                if(serializableAttributes != null)
                    serializableAttributes[reader.Name] = reader.Value;
                else
                {
                    // IsInterned returns null for a name that is not in the intern pool; null
                    // matches no case, so that attribute is stored as metadata.
                    switch(string.IsInterned(reader.Name))
                    {
                        // type, value and name use continue and are never stored as metadata;
                        // sync, refresh and src use break, so they are also recorded as metadata,
                        // like every unlisted attribute.
                        case "type":
                            strType = reader.Value;                        
                            continue;
                        case "value":
                            strValue = reader.Value;
                            continue;
                        case "sync":
                            sync = reader.Value;                        
                            break;
                        case "refresh":
                            refresh = reader.Value;
                            break;
                        case "src":
                              src = reader.Value;
                            break;
                        case "name":
                            // The name attribute renames the node at once, before any value is
                            // set.
                            result.Rename(reader.Value);
                            continue;
                    }

                    _SetNodeMetadata(result, reader.Name, reader.Value);
                }

            }

            // Returns to the element node so ReadNode's later IsEmptyElement check reads the
            // element, not its last attribute.
            reader.MoveToElement();

            // For example, "00:01:30" contains ':' and parses as a TimeSpan of 90 seconds, while
            // "45" parses as 45; a string starting with ':' goes to Int64.Parse and throws.
            if(refresh != null)
            {
                // If there's a : in the string it means the refresh attribute was stored as a ts. That means
                // we need to convert to an integer refresh time.
                if(refresh.IndexOf(':') > 0)
                {
                    TimeSpan ts = TimeSpan.Parse(refresh);
                    refreshSeconds = ts.Ticks / TimeSpan.TicksPerSecond;
                }
                else
                {
                    refreshSeconds = Int64.Parse(refresh);
                }
            }
            // After the value handling below, a src also becomes the node's storage hint, with "."
            // expanded to the node name followed by \storagenode.xml.
            CONSTRAINT.REQUIRE(src == null || strValue == null, "Cannot specify both src and value attributes on a node.");

            if (serializableType != null)
            {
                CONSTRAINT.REQUIRE(serializableAttributes != null, "missing attributes");

                // Custom types need a public constructor taking a single bool; it is invoked with
                // true before Deserialize fills the object from the bag.
                Type[] constructorParams = { typeof(bool) };
                ConstructorInfo serializableConstructor = serializableType.GetConstructor(constructorParams);
                CONSTRAINT.REQUIRE(serializableConstructor != null,
                    "serializable type lacks ctor taking boolean: " + serializableType);

                object serializableObj = serializableConstructor.Invoke(new object[] { true });
                CONSTRAINT.REQUIRE(serializableObj != null, "couldn't construct serializable: " + serializableType);

                XmlCustomSerialization.ISerializable ser = serializableObj as XmlCustomSerialization.ISerializable;
                CONSTRAINT.REQUIRE(ser != null,  "serializable doesn't implement XmlCustomSerialization.ISerializable: " + serializableType);

                ser.Deserialize(serializableAttributes);
                // The fully populated object becomes the node's value, and no Type string is set
                // on this path.
                result.Value = serializableObj;
            }
            else if (strType != null)
            {
                // The lowercased name is stored as the node's Type even when the value parse below
                // throws.
                strType = strType.ToLower();
                result.Type = strType;

                // With no value attribute, only the four src-based types are processed; for
                // example, type="int" with no value leaves Value null.
                if(strValue != null
                    || strType.Equals("bitmap")
                    || strType.Equals("file") || strType.Equals("storagenode") || strType.Equals("zzml"))
                {
                    object typeIndex = typeHash[strType];
                    // An unregistered type such as "guid" maps to DESER_UNKNOWN, and the default
                    // case stores the raw value string.
                    switch(typeIndex == null ? DESER_UNKNOWN : (int)typeIndex)
                    {
                        case DESER_STRING:
                            result.Value = strValue;
                            break;
                        case DESER_BOOLEAN:
                            // Boolean.Parse accepts "true" or "false" in any letter case and
                            // throws on anything else, including null.
                            result.Value = Boolean.Parse(strValue);
                            break;
                        case DESER_BITMAP:
                            // The bitmap is loaded only when src is present and
                            // SerializeLinkedFiles is set. If loading fails, the failure is logged
                            // and Value becomes null instead of aborting the read.
                            if (src != null && (SerializationSettings & StorageNodeSerializationSettings.SerializeLinkedFiles) != 0)
                            {
                                string path = _GetFileFromUri(result.Parent, src, false);
                                try
                                {
                                    result.Value = new ZZBitmap(path);
                                }
                                catch (Exception)
                                {
                                    LOG.INFO(string.Format("Failed to read store image: {0}", path));
                                    result.Value = null;
                                }
                            }
                            if (sync != null)
                            {
                            }
                            break;
                        case DESER_CACHENODE:
                            // A cachenode's value is the child key named by the value attribute,
                            // so the node refers to that child.
                            result.Value = result.OpenKey(strValue);
                            break;
                        case DESER_DATE:
                            result.Value = DateTime.Parse(strValue);
                            break;
                        case DESER_DELEGATE:
                            CONSTRAINT.FAIL("Invalid value type in xml file.");
                            break;
                        case DESER_DOUBLE:
                            result.Value = Double.Parse(strValue);
                            break;
                        case DESER_FILE:
                            // The resolved path is kept in the "FileReference" metadata node; the
                            // file's bytes are copied into its "filedata" entry only when
                            // SerializeReferencedFileData is set.
                            CONSTRAINT.REQUIRE(src != null, "nodes of type 'file' must specify a 'src' field in xml file.");
                            {
                                IStorageProvider nodeMetadata = result.OpenNodeMetadataKey("FileReference");

                                // set filedata of metadata node to actual filename
                                string filename = _GetFileFromUri(result.Parent, src, false);

                                nodeMetadata.Value = filename;

                                // optionally, save a copy of the file contents in the metadata node
                              
                                if ((SerializationSettings & StorageNodeSerializationSettings.SerializeReferencedFileData) != 0)
                                {
                                    FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                                    byte[] filedata = new byte[stream.Length];
                                    stream.Read(filedata, 0, filedata.Length);        
                                    stream.Close();
                                    nodeMetadata["filedata"] = filedata;
                                }
                            }
                            if (sync != null)
                            {
                            }
                            break;
                        case DESER_FLOAT:
                            result.Value = Single.Parse(strValue);
                            break;
                        case DESER_INT:
                        // Since strType is lowercased, "long" parses as Int64 and "int" reaches
                        // the final else and parses as Int32.
                        case DESER_LONG:
                            // 32-bit integer
                            if(string.IsInterned(strType.ToLower()) == "int32")
                                result.Value = Int32.Parse(strValue);
                            // 64-bit integer
                            else if(string.IsInterned(strType.ToLower()) == "long")
                                result.Value = Int64.Parse(strValue);
                            else
                                result.Value = Int32.Parse(strValue);
                            break;

                        case DESER_STORAGENODE:
                            // A nested store is read only with src and SerializeLinkedFiles; the
                            // file must exist, and it is read into this same node by its own
                            // reader.
                            if(src == null)
                                LOG.INFO("StorageNode with no src attribute found.  Skipping.");
                            else if((SerializationSettings & StorageNodeSerializationSettings.SerializeLinkedFiles) != 0)
                            {
                                try
                                {
                                    string uri = _GetFileFromUri(result.Parent, src, true);
                                    XmlStorageNodeReader reader2 = new XmlStorageNodeReader(uri, this._store, this.SerializationSettings);
                                    try
                                    {
                                        reader2.ReadNode(result);
                                    }
                                    finally
                                    {
                                        // Closing in finally keeps the nested reader's
                                        // StoreFlusher suspend and resume balanced even when its
                                        // read throws.
                                        reader2.Close();
                                    }
                                }
                                catch
                                {
                                }
                            }
                            if (sync != null)
                            {
                            }
                            break;

                        case DESER_SHORT:
                            result.Value = Int16.Parse(strValue);
                            break;
                        case DESER_TIMESPAN:
                            result.Value = TimeSpan.Parse(strValue);
                            break;

                        case DESER_ZZML:
                            // The file's raw bytes become the value. Only IOException, which
                            // includes a missing file, is logged; other exceptions propagate.
                            CONSTRAINT.REQUIRE(src != null, "ZZML must specify a 'src' field in xml file.");
                            if ((SerializationSettings & StorageNodeSerializationSettings.SerializeLinkedFiles) != 0)
                            {
                                string filename = _GetFileFromUri(result.Parent, src, false);
                                try
                                {
                                    FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                                    byte[] zzml = new byte[stream.Length];
                                    stream.Read(zzml, 0, zzml.Length);
                                    stream.Close();
                                    result.Value = zzml;
                                }
                                catch (IOException ex)
                                {
                                    LOG.WARN(ex, "couldn't read ZZML file: " + filename);
                                }                                
                            }
                            if (sync != null)
                            {
                            }
                            break;
                        default:
                            result.Value = strValue;
                            break;
                    }
                }
                else
                {
                    result.Value = null;
                }
            }
            else
            {
                // Without a type attribute, the value is the raw string, or null when no value
                // attribute exists.
                result.Value = strValue;
                if (sync != null)
                {
                }
            }
                

            // if a 'src' attribute was defined, set this node's 'StorageHint' to the storagenode.xml file, or to the
            // specified file.
            if(src != null)
            { 
                // default link can just be ".".
                if(src == ".")
                    src = node.Name + @"\" + _DEFAULT_STORAGENODE_LINK_;

                // actually do the linking
                Storage._SetStorageHint(result, src);
            }

            // Always the node passed in, so ReadNode's cursor moves only through OpenKey and
            // Parent.
            return result;
        }

        /// <summary>
        /// Resolve a relative, absolute or abstract URI into a fully qualified file path.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private string _GetFileFromUri(IStorageProvider node, string uri, bool checkExists)
        {

            CONSTRAINT.REQUIRE(uri != null, "Uri must not be null");

            // Relative URIs start from the node's base directory, supplied by the store.
            string result = _store._GetNodeBaseDir(node) + "\\";

            // replace all URI slashes with file slashes
            string escaped = uri.Replace('/', '\\');

            // if it's an abstract uri (starts with slash) ignore the
            // path in the "node" parameter
            if (escaped[0] == '\\') {
                while (escaped[0] == '\\') {
                    escaped = escaped.Substring(1);
                }

                result = FileSystemRoot + @"\" + escaped;
            } else {
                result += escaped;
            }

            // resolve URI references, e..if there are any '..' substrings in the URI, 
            // remove the parent directory name holding it, and remove all three from the URI.
            int dotdot;
            // Example: "C:\data\a\" plus "..\b\x.png" has ".." at 10; the last '\' at or before
            // index 8 is at 7, so the result becomes "C:\data\" plus "b\x.png", which is
            // "C:\data\b\x.png". Any ".." substring is collapsed this way.
            while ((dotdot = result.IndexOf("..")) != -1)
            {
                int lastSlash = result.LastIndexOf('\\', dotdot - 2);
                result = result.Substring(0, lastSlash + 1) + result.Substring(dotdot + 3);

            }
            // Only the storagenode case asks for the existence check, which fails through ENSURE
            // with the resolved path in the message.
            if (checkExists)
            {
                FileInfo fileInfo = new FileInfo(result);
                CONSTRAINT.ENSURE(fileInfo.Exists, "File does not exist: " + result);
            }
            return result;
            
        }

        /// <summary>
        /// Creates the file's parent directory if it is missing, so opening a store in a new
        /// location does not fail on the path.
        /// </summary>
        private static void _EnsureDirectoryExistsForFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (!fileInfo.Directory.Exists) {
                fileInfo.Directory.Create();
            }
        }

        private static bool _CheckXml(string fileName)
        {
            // Returns true only when the first node and its outer XML read without an XmlException
            // or FileNotFoundException; other exceptions propagate after the reader is closed.
            bool result = false;
            XmlTextReader xmlReader = null;
            try
            {

                try
                {
                    // Setting XmlResolver to null stops the reader from resolving external DTDs
                    // and entities.
                    xmlReader = new XmlTextReader(fileName) { XmlResolver = null };
                    xmlReader.Read();
                    string foo = xmlReader.ReadOuterXml();
                    result = true;
                    
                }
                catch (XmlException)
                {
                    // this means we have an invalid xml file, so return false.
                }
                catch (FileNotFoundException ex)
                {
                    LOG.WARN(ex, string.Format("The file '{0}' was not found", fileName));
                }
            }
            finally
            {
                if (xmlReader != null)
                {
                    try
                    {
                        xmlReader.Close();
                    }
                    catch (Exception) { }

                    // Close and Dispose are both attempted, and a Close failure is ignored so
                    // Dispose still runs.
                    if (xmlReader is System.IDisposable)
                        (xmlReader as System.IDisposable).Dispose();
                }
            }
            
            return result;

        }

        private static XmlReader _CreateXmlReader(string fileName)
        {
            // The directory is created before validation, so a store path in a new folder is
            // accepted.
            _EnsureDirectoryExistsForFile(fileName);

            // Use last known good if xml file invalid
            if (!_CheckXml(fileName))
            {
                // Form the last known good filename              
                string fileNameLKG = string.Format("{0}.lkg", fileName);

                // Check if the last known good file exists
                if (File.Exists(fileNameLKG))
                {
                    LOG.INFO(string.Format("Error reading store file.  Using last known good copy: {0}", fileNameLKG));
                    // get last know good...
                    File.Copy(fileNameLKG, fileName, true);
                }

                
            }

            // Now the xml data file should be valid, so return the xml reader 
            return new XmlTextReader(fileName) { XmlResolver = null };

        }

        /// <summary>
        /// Unlike the file overload, no validation or directory work is done for streams.
        /// </summary>
        private static XmlReader _CreateXmlReader(Stream source)
        {
            XmlReader reader = null;

            reader = new XmlTextReader(source) { XmlResolver = null };

            return reader;
        }

        /// <summary>
        /// Stores value as a string under key in the node's metadata provider, overwriting any
        /// earlier entry with the same key.
        /// </summary>
        private static void _SetNodeMetadata(IStorageProvider n, string key, string value)
        {
            IStorageProvider metadata = n.OpenNodeMetadata();
            metadata[key] = value;
            
        }

    }

}
