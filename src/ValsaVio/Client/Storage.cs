/*
 * Keeps an in-memory tree of storage providers rooted at a Metabase and maps its nodes to XML
 * files on disk. A node's "metadata" child can hold a "src" storage hint, which is a file path
 * relative to the directory of its parent's file, and a "volatile" flag that marks it as having no
 * storage of its own. To find a node's file, the code climbs parents until it reaches the nearest
 * hinted ancestor or the root, whose file is "<system root>\<root name>.xml". Save and Load
 * serialize the whole tree, while LocalRoot and LocalFlush write only the nearest hinted
 * StorageNode that contains a node. The static Walk helpers run handler delegates over the tree,
 * and the static path methods depend on the root path that the constructor stores.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using ValsaVio.Measurement;
using ValsaVio.Diagnostics;
using ValsaVio.Common;
using System.Drawing;

namespace ValsaVio.Client
{
    public class Storage
    {
        /// <summary>
        /// Relative directory for tilesets; OpenTilespace builds paths such as
        /// "tiles/&lt;name&gt;/StorageNode.xml" from it.
        /// </summary>
        public const string _TILE_STORE_PATH_ = "tiles";
        /// <summary>
        /// Name of the child key that holds a node's metadata (storage hint and volatile flag).
        /// </summary>
        public const string _METADATA_KEY_ = "metadata";
        /// <summary>
        /// Metadata key whose string value is the node's storage hint.
        /// </summary>
        internal const string _STORAGE_HINT_KEY_ = "src";
        /// <summary>
        /// Metadata key whose value is passed through ObjToBool by _IsVolatile.
        /// </summary>
        public const string _VOLATILE_KEY_ = "volatile";

        /// <summary>
        /// Key path for system nodes, so OpenSystemKey("x") opens "/system/x".
        /// </summary>
        internal const string _SYSTEM_PATH_TEMPLATE_ = "/system/{0}";
        internal const string _TILE_PATH_TEMPLATE_ = "/tiles/{0}";
        internal const string _TILES_ = "/tiles";
        internal const string _TILE_INSTANCE_KEY_ = "tile";

        internal const string _WELRETO_STORE_LOCATION_ = "";

        /// <summary>
        /// Absolute key path read by the Zzid property.
        /// </summary>
        internal const string _ZZID_ = "/user/zzid";
        /// <summary>
        /// Static copy of the root path, overwritten by every constructor call, so the static path
        /// methods use whichever Storage was constructed last.
        /// </summary>
        internal static string _StaticSystemFileRoot = null;

        public StorageProviderReference _Root;		//format:  new {node:[IStorageRoot]}

        public StorageNode Root
        {
            get
            {
                // A new StorageNode wrapper is created on every access.
                return new StorageNode(_Root);
            }
        }

        private string _Zzid = null;
		/// <summary>
		/// Directory that holds the root node's XML file; _GetNodeFilePath builds every path from
		/// it.
		/// </summary>
		internal string _SystemFileRoot = null;

        /// <summary>
        /// Exposed through SyncRoot for callers; no method of this class takes this lock itself.
        /// </summary>
        private object _syncRoot = new object();
        public object SyncRoot { get { return _syncRoot; } }

		/// <summary>
		/// Both root fields must be set before _Init, because later path lookups for the new root
		/// depend on them.
		/// </summary>
		public Storage(string rootPath, string rootName)
		{
			_StaticSystemFileRoot = rootPath;
			_SystemFileRoot = rootPath;
			_Init(rootName);
		}

        /// <summary>
        /// Without autoLoad the tree stays as _Init left it until Load is called.
        /// </summary>
        public void Start(bool autoLoad)
        {
            if (autoLoad) Load();
        }

        /// <summary>
        /// Without autoSave, in-memory changes are not written by Stop.
        /// </summary>
        public void Stop(bool autoSave)
        {
            if (autoSave)
            {
                Save();
            }
        }

        /// <summary>iterate entire node tree, invoking delgate method at each Node</summary>
        public delegate void ProcessNode(IStorageProvider node);
        /// <summary>
        /// The AbortOnTrue and AbortOnFalse variants let the handler's bool result stop the
        /// traversal; the Hashtable variants share one table across every visited node.
        /// </summary>
        public delegate bool ProcessNode_AbortOnTrue(IStorageProvider node, bool AbortOnTrue);
        public delegate void ProcessNode_WithHashtable(IStorageProvider node, ref Hashtable data);
        public delegate bool ProcessNode_WithHashtableRef_AbortOnFalse(IStorageProvider node, ref Hashtable data, bool AbortOnFalse);
        public delegate bool ProcessNode_WithHashtable_AbortOnFalse(IStorageProvider node, Hashtable data, bool AbortOnFalse);

        private static void DebugWalk(IStorageProvider node)
        {
        }

        /// <summary>depth first</summary>
        public static void Walk(IStorageProvider node, ProcessNode nodeHandler)
        {
            DebugWalk(node);
            // Post-order traversal: every subtree under a node is handled before the node itself,
            // so the root's handler runs last.
            foreach (string key in node.GetSubItemKeys())
            {
                IStorageProvider child = node.OpenKey(key);
                Walk(child, nodeHandler);
            }

            nodeHandler(node);
        }

        /// <summary>depth first</summary>
        public static bool Walk(IStorageProvider node, bool AbortOnTrue, ProcessNode_AbortOnTrue nodeHandler)
        {
            foreach (string key in node.GetSubItemKeys())
            {
                IStorageProvider child = node.OpenKey(key);
                bool abortTest = Walk(child, AbortOnTrue, nodeHandler);
                // When AbortOnTrue is false, child results are ignored and every node is visited;
                // when it is true, the first true coming up from a subtree is returned immediately
                // and this node's handler is skipped.
                if (AbortOnTrue)	// abort requested by child node
                {
                    if (abortTest) return abortTest;
                }
            }

            return nodeHandler(node, AbortOnTrue);
        }

        /// <summary>depth first</summary>		
        public static void Walk(IStorageProvider node, ref Hashtable data, ProcessNode_WithHashtable nodeHandler)
        {
            DebugWalk(node);

            foreach (string key in node.GetSubItemKeys())
            {
                IStorageProvider child = node.OpenKey(key);
                Walk(child, ref data, nodeHandler);
            }

            // The ref table can be replaced by a handler, and later calls then receive the
            // replacement.
            nodeHandler(node, ref data);
        }

        /// <summary>depth first</summary>		
        public static bool Walk(IStorageProvider node, ref Hashtable data, bool AbortOnFalse, ProcessNode_WithHashtableRef_AbortOnFalse nodeHandler)
        {
            foreach (string key in node.GetSubItemKeys())
            {
                IStorageProvider child = node.OpenKey(key);
                bool abortTest = Walk(child, ref data, AbortOnFalse, nodeHandler);
                // The first false from a subtree ends the walk, and the handlers of the remaining
                // siblings and ancestors are not called.
                if (AbortOnFalse && abortTest == false)	// abort requested by child node
                {
                    return abortTest;
                }
            }

            return nodeHandler(node, ref data, AbortOnFalse);
        }

        public static bool Walk_BreadthFirst(IStorageProvider source_node, ref System.Collections.Hashtable data, bool AbortOnFalse, ProcessNode_WithHashtableRef_AbortOnFalse nodeHandler)
        {
            // The handler runs on the node before its children, and each child's subtree is
            // finished before the next child starts.
            bool handlerResult = nodeHandler(source_node, ref data, AbortOnFalse);
            // With AbortOnFalse set and a false result, the children are skipped and false is
            // returned; with it cleared, every node is visited and only this node's result is
            // returned.
            if( AbortOnFalse == false || (AbortOnFalse == true && handlerResult != false))
            {
                foreach(string child_key in source_node.GetSubItemKeys())
                {
                    IStorageProvider child_node = source_node.OpenKey(child_key);
                    bool childResult = Walk_BreadthFirst(child_node, ref data, AbortOnFalse, nodeHandler);
                    if(AbortOnFalse == true && childResult == false)
                        return false;
                }
            }
            return handlerResult;
        }

        /// <summary>
        /// Same traversal, but the table is passed by value, so handlers can change its contents
        /// but cannot replace it.
        /// </summary>
        public static bool Walk_BreadthFirst(IStorageProvider source_node, System.Collections.Hashtable data, bool AbortOnFalse, ProcessNode_WithHashtable_AbortOnFalse nodeHandler)
        {
            bool handlerResult = nodeHandler(source_node, data, AbortOnFalse);
            if( AbortOnFalse == false || (AbortOnFalse == true && handlerResult != false))
            {
                foreach(string child_key in source_node.GetSubItemKeys())
                {
                    IStorageProvider child_node = source_node.OpenKey(child_key);
                    bool childResult = Walk_BreadthFirst(child_node, data, AbortOnFalse, nodeHandler);
                    if(AbortOnFalse == true && childResult == false)
                        return false;
                }
            }
            return handlerResult;
        }        

        /// <summary>process direct children only, stop upon first match</summary>
        public static bool Walk_Children(IStorageProvider node, bool AbortOnTrue, ProcessNode_AbortOnTrue nodeHandler)
        {
            foreach (string key in node.GetSubItemKeys())
            {
                IStorageProvider child = node.OpenKey(key);
                // Each child's whole subtree is traversed through Walk, not only the child itself.
                bool abortTest = Walk(child, AbortOnTrue, nodeHandler);
                if (AbortOnTrue)	// abort requested by child node
                {
                    if (abortTest) return abortTest;
                }
            }
            // Returns false whenever no subtree aborts, including when AbortOnTrue is false.
            return false;
        }

        public StorageNode OpenTilespace(string tileName)
        {
            IStorageProvider tileroot = _GetTileroot();
            // The lookup uses the lower-cased name, but the XML path below keeps the caller's
            // casing.
            IStorageProvider tileNode = tileroot.FindKey(tileName.ToLower());
            if (tileNode == null)
            {
                // When no child exists yet, OpenKey is used to obtain one, and it is typed as a
                // StorageNode.
                tileNode = tileroot.OpenKey(tileName.ToLower());
                tileNode.Type = "StorageNode";

                // Given the name of the tileset, check to see if it exists
                // on disk, and if it does, load it into the in-memory store as the new tileNode root.
                string xmlPath = String.Format("{0}/{1}/StorageNode.xml", _TILE_STORE_PATH_, tileName);
                // The hint is recorded before the file check, so the node later resolves to this
                // file even if nothing is read now.
                _SetStorageHint(tileNode, xmlPath);

                // The path is resolved against the directory of tileroot's file; if no ancestor of
                // tileroot has a hint, "/tiles/foo/StorageNode.xml" becomes "<system
                // root>\tiles\foo\StorageNode.xml".
                string fullPath = _GetFileFromUri(tileroot, String.Format("/{0}", xmlPath), false);
                if (File.Exists(fullPath) == true)
                {
                    XmlStorageNodeReader reader = null;
                    try
                    {
                        reader = new XmlStorageNodeReader(fullPath, this, StorageNodeSerializationSettings.All);
                        reader.ReadNode(tileNode);
                    }
                    catch (Exception e)
                    {
                        // Read errors are only logged, and the node is still returned.
                        ValsaVio.Diagnostics.LOG.INFO("Error reading tilespace data: " + e);
                    }
                    finally
                    {
                        if (reader != null) reader.Close();
                    }
                }
            }

            // A tilespace that is already in the tree is returned without reading the disk again.
            return new StorageNode(tileNode.GetNonVolatileReference());
        }

        public IStorageNode GetTileroot()
        {
            // Looks up "/tiles" through the public StorageNode wrapper, unlike _GetTileroot, which
            // opens the key on _Root directly.
            return Root.getNode(_TILES_);
        }

        ///<summary> When called, save the state of the entire Storage object tree to disk. </summary>
        public void Save()
        {
            // Writes the whole tree, starting from the root, with every serialization setting
            // enabled.
            XmlStorageNodeWriter writer = new XmlStorageNodeWriter(_Root, this, StorageNodeSerializationSettings.All);
            writer.WriteNode(_Root, true);
            writer.Close();
        }

        public void Load()
        {
            // The root has no parent, so this path is "<_SystemFileRoot>\<root name>.xml";
            // exceptions from ReadNode propagate after the reader is closed.
            XmlStorageNodeReader reader = new XmlStorageNodeReader(_GetNodeFilePath(_Root), this, StorageNodeSerializationSettings.All);
            try
            {
                reader.ReadNode(_Root);
            }
            finally
            {
                reader.Close();
            }
        }

        public void Delete(IStorageProvider sp)
        {
            XmlStorageNodeWriter	writer;

            writer = new XmlStorageNodeWriter(_Root, this, StorageNodeSerializationSettings.All);
            // The node is first removed from the serialized tree and the tree is rewritten, and
            // only then is it removed from memory.
            writer.DeleteNode(sp, true);
            writer.WriteNode(_Root, true);
            writer.Close();

            sp.Delete();
        }

        public IStorageProvider LocalRoot(IStorageProvider node)
        {
            // walk up node tree until we find metadata and store, or get to the root
            while (node.Parent != null && (_GetStorageHint(node) == null || node.Type.ToLower() != "storagenode"))
            {
                node = node.Parent;

                // laking a hint, if we are volatile then we are out (we are looking until we find 
                // a new parent to refer to as "akin to root")
                if (_IsVolatile(node))
                    return null;
            }
            return node;
        }

        public void LocalFlush(IStorageProvider node)
        {
            node = LocalRoot(node);
            if (node == null)
                return;

            string hint = _GetStorageHint(node);
            XmlStorageNodeWriter writer = null;
            try
            {
                // A null hint means LocalRoot reached the top root, so the whole tree is written
                // with a narrower set of settings than Save uses.
                if (hint == null)
                {
                    //  node.Parent == null -> we're at final *directed* location *from top*
                    writer = new XmlStorageNodeWriter(_Root, this, StorageNodeSerializationSettings.UseStorageHints |
                        StorageNodeSerializationSettings.ProvideTypeHints |
                        StorageNodeSerializationSettings.SerializeDelegates |
                        StorageNodeSerializationSettings.SerializeDispatcher |
                        StorageNodeSerializationSettings.SerializeMetadata);
                    writer.WriteNode(_Root, true);
                }
                else
                {
                    // our node is linked to another representation
                    string fileName = _GetNodeBaseDir(node.Parent) + "\\" + hint.Replace('/', '\\');
                    writer = new XmlStorageNodeWriter((XmlWriter)null, this, StorageNodeSerializationSettings.UseStorageHints |
                        StorageNodeSerializationSettings.ProvideTypeHints |
                        StorageNodeSerializationSettings.SerializeDelegates |
                        StorageNodeSerializationSettings.SerializeDispatcher |
                        StorageNodeSerializationSettings.SerializeMetadata);
                    string relativePath;
                    // relativePath is not used after the call.
                    writer.WriteLinkedNodeData(fileName, node, true, out relativePath);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the caller can go on flushing other
                // roots.
                ValsaVio.Diagnostics.LOG.INFO("Error flushing node data: " + e);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        public IStorageProvider OpenSystemKey(string path)
        {
            return _Root.OpenKey(String.Format(_SYSTEM_PATH_TEMPLATE_, path));
        }

        public static StorageProviderReference GetNonVolatileReferenceFromNode(StorageNode node)
        {
            // Returns the wrapper's own reference field.
            return node._Store;
        }

        public string Zzid
        {
            get
            {
                // The value is cached only once it is non-null; while it is null, every access
                // reads _Root again.
                if (_Zzid == null)
                    _Zzid = _Root[_ZZID_] as string;
                return _Zzid;
            }
        }

        internal IStorageProvider _GetTileroot()
        {
            // Opens the key with OpenKey, unlike GetTileroot's lookup.
            return _Root.OpenKey(_TILES_);
        }

        internal static IStorageProvider _FindNodeMetadata(IStorageProvider node)
        {
            // FindKey is used so that reading does not add a metadata child.
            IStorageProvider metadata = node.FindKey(_METADATA_KEY_);
            return metadata;
        }

        internal static IStorageProvider _OpenNodeMetadata(IStorageProvider node)
        {
            // OpenKey is used where metadata is about to be written.
            IStorageProvider metadata = node.OpenKey(_METADATA_KEY_);
            return metadata;
        }

        /// <summary>
        /// Return the path of the file that contains the node's serialized data.
        /// </summary>
        /// <param name="node">Node for which to find file.</param>
        /// <returns>Path and filename of registered file.</returns>
        internal string _GetNodeFilePath(IStorageProvider node)
        {
            // The nearest node on the chain, starting with the node itself, that has a hint
            // decides the file; the root check comes first, so any hint on the root is ignored.
            for (; node != null; node = node.Parent)
            {
                if (node.Parent == null) // this would be the root...
                    return string.Format("{0}\\{1}.xml", _SystemFileRoot, node.Name);

                string hint = _GetStorageHint(node);
                if (hint != null)
                    return (RepoUtil.PrettyUncPath(string.Format("{0}\\{1}", _GetNodeBaseDir(node.Parent), hint)));
            }
            // Reached only when the node passed in is null.
            return null;
        }

        /// <summary>
        /// Return the base directory where another node might look to find data it expects to exist nearby
        /// even though it is slated to be a DIFFERENT file (e.g. - speak.js used by tilespace's browser...)
        /// </summary>
        /// <param name="node"></param>
        /// <returns>base directory where the indicated node expects to be linked</returns>
        internal string _GetNodeBaseDir(IStorageProvider node)
        {
            // A node without a hint resolves to its nearest hinted ancestor's file, so it shares
            // that file's directory.
            FileInfo fi = new FileInfo(_GetNodeFilePath(node));
            return RepoUtil.PrettyUncPath(fi.DirectoryName);
        }

        /// <summary>
        /// Same resolution as _GetNodeFilePath, but based on the static root path.
        /// </summary>
        public static string _GetNodeFileStaticPath(IStorageProvider node)
        {
            for (; node != null; node = node.Parent)
            {
                if (node.Parent == null) // this would be the root...
                    return string.Format("{0}\\{1}.xml", _StaticSystemFileRoot, node.Name);

                string hint = _GetStorageHint(node);
                if (hint != null)
                    return (RepoUtil.PrettyUncPath(string.Format("{0}\\{1}", _GetNodeStaticBaseDir(node.Parent), hint)));
            }
            return null;
        }

        public static string _GetNodeStaticBaseDir(IStorageProvider node)
        {
            FileInfo fi = new FileInfo(_GetNodeFileStaticPath(node));
            return RepoUtil.PrettyUncPath(fi.DirectoryName);
        }

        public static bool _IsVolatile(IStorageProvider node)
        {
            // Returns false when there is no metadata, no volatile key, or a null value, and the
            // lookup never creates keys.
            IStorageProvider metadata = _FindNodeMetadata(node);
            if (metadata == null) return false;
            IStorageProvider volatileKey = metadata.FindKey(_VOLATILE_KEY_);
            if (volatileKey == null || volatileKey.Value == null) return false;
            return ValsaVio.Common.Util.ObjToBool(volatileKey.Value);
        }

        public static void _MakeVolatile(IStorageProvider node)
        {
            // Metadata nodes and their direct children are skipped, so that flagging them does not
            // give metadata a metadata child of its own.
            if (node.Name == _METADATA_KEY_ || (node.Parent != null && node.Parent.Name == _METADATA_KEY_))
                return;

            IStorageProvider metadata = _OpenNodeMetadata(node);
            IStorageProvider volatileKey = metadata.OpenKey(_VOLATILE_KEY_);
            // Stored as the string "true", which _IsVolatile converts through ObjToBool.
            volatileKey.Value = "true";
        }

        /// <summary>where, in a nested tree of StorageNodes, does it serialize this node's contents to other than in-place attributes?</summary>
        public static string _GetStorageHint(IStorageProvider node)
        {
            IStorageProvider metadata = _FindNodeMetadata(node);
            if (metadata == null) return null;
            IStorageProvider hint = metadata.FindKey(_STORAGE_HINT_KEY_);
            // A value that is not a string is treated as no hint.
            return hint == null ? null : hint.Value as string;
        }

        /// <summary>where, in a nested tree of StorageNodes, does it serialize this node's contents to other than in-place attributes?</summary>
        public static void _SetStorageHint(IStorageProvider node, string hint)	// may be relative path\filename
        {
            // Creates the metadata and hint keys when they are missing.
            IStorageProvider metadata = _OpenNodeMetadata(node);
            IStorageProvider hintKey = metadata.OpenKey(_STORAGE_HINT_KEY_);
            hintKey.Value = hint;
        }

        internal string _GetStoreRelativeUri(IStorageProvider node, string resource)
        {
            // Joins the node's address and the resource with a single "/".
            return node.Address + "/" + resource;
        }

        internal string _GetFileFromUri(IStorageProvider node, string uri, bool checkExists)
        {
            // i.e. - /tiletest/foo/asd/qwe
            string fullPath;
            string rootPath = _GetNodeFilePath(node);

            FileInfo fi = new FileInfo(rootPath);

            string rootDir = fi.DirectoryName;

            // Forward slashes become backslashes; only a slash in the first position decides
            // whether a separator is added, so "/tiles/x" and "tiles/x" both give "<dir>\tiles\x".
            uri = uri.Replace('/', '\\');
            int slash = uri.IndexOf('\\');
            if (slash == 0)	// starts with a relative slash
                fullPath = rootDir + uri;
            else
                fullPath = rootDir + "\\" + uri;

            if (checkExists)
            {
                fi = new FileInfo(fullPath);
                // Existence is checked only on request, through CONSTRAINT.ENSURE.
                CONSTRAINT.ENSURE(fi.Exists, "File does not exist: " + fullPath);
            }

            return fullPath;
        }

        public string _CreateNodeDataPath(IStorageProvider node, string fileExt)
        {
            string hint;
            hint = _GetStorageHint(node);
            // A missing hint is created and stored, so node "cfg" with extension "xml" gets the
            // hint "cfg.xml" and resolves to "<parent dir>\cfg.xml".
            if (hint == null)
            {
                if (fileExt == null)
                    hint = node.Name;
                else
                    hint = node.Name + "." + fileExt;
                _SetStorageHint(node, hint);
            }

            return _GetFileFromUri(node.Parent, hint, false);
        }

        public string _GetNodeDataPath(IStorageProvider node)
        {
            string hint;
            hint = _GetStorageHint(node);
            if (hint != null)
            {
                // Unlike _CreateNodeDataPath, this never sets a hint and returns null when the
                // node has none.
                return _GetFileFromUri(node.Parent, hint, false);
            }
            else
            {
                return null;
            }
        }

        protected void _Init(string rootName)
        {
            // A new Metabase replaces _Root, so any earlier tree is no longer reachable through
            // this Storage.
            IStorageProvider root = new Metabase(rootName);

            _Root = root.GetNonVolatileReference();
        }

        private static string _GetSystemPath(string path)
        {
            return String.Format(_SYSTEM_PATH_TEMPLATE_, path);
        }

        public void Reinitialize()
        {
            // Rebuilds an empty root under the same name, discarding the in-memory tree without
            // saving it.
            _Init(_Root.Name);
        }

        public Bitmap LoadImageFile(String fileName)
        {
            // The caller owns the returned Bitmap and has to dispose it.
            Bitmap bitmap = new Bitmap(fileName);
            return bitmap;
        }
    }
}
