namespace ValsaVio.Client
{
	using System;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Xml;

	/// <summary>
	/// Writes store nodes in the form XmlStorageNodeReader reads: one element per node, "type" and
	/// "value" attributes, the metadata as the other attributes. Volatile subtrees and values it
	/// cannot write (delegates, queued events, packages) are left out. A "storagenode" with a
	/// "src" hint gets its own file. Each file written whole is copied to file.lkg, the last known
	/// good copy the reader falls back to.
	/// </summary>
	public class XmlStorageNodeWriter
	{
		private XmlWriter _writer;
		private readonly Storage _storage;
		private readonly StorageNodeSerializationSettings _settings;
		private string _fileName;
		private bool _failed;

		/// <summary>
		/// Writes into the file that holds root.
		/// </summary>
		public XmlStorageNodeWriter(IStorageProvider root, Storage storage, StorageNodeSerializationSettings settings)
		{
			_storage = storage;
			_settings = settings;
			_Open(storage._GetNodeFilePath(root));
		}

		/// <summary>
		/// Writes into writer; with a null writer only WriteLinkedNodeData and DeleteNode are of use.
		/// </summary>
		public XmlStorageNodeWriter(XmlWriter writer, Storage storage, StorageNodeSerializationSettings settings)
		{
			_writer = writer;
			_storage = storage;
			_settings = settings;
		}

		public void WriteNode(IStorageProvider node, bool recursive)
		{
			bool done = false;
			try
			{
				_WriteElement(node, recursive, true);
				done = true;
			}
			finally
			{
				if (!done)
					_failed = true;
			}
		}

		/// <summary>
		/// Removes the files of the linked nodes in node's subtree.
		/// </summary>
		public void DeleteNode(IStorageProvider node, bool recursive)
		{
			if (recursive)
			{
				foreach (string key in node.GetSubItemKeys())
				{
					IStorageProvider child = node.FindKey(key);
					if (child != null)
						DeleteNode(child, true);
				}
			}
			if (_IsLinked(node) && _storage != null)
			{
				string file = _storage._GetNodeFilePath(node);
				File.Delete(file);
				File.Delete(file + ".lkg");
			}
		}

		/// <summary>
		/// Writes node and its subtree into fileName; relativePath is the node's hint.
		/// </summary>
		public void WriteLinkedNodeData(string fileName, IStorageProvider node, bool recursive, out string relativePath)
		{
			XmlStorageNodeWriter linked = new XmlStorageNodeWriter((XmlWriter)null, _storage, _settings);
			linked._Open(fileName);
			try
			{
				linked.WriteNode(node, recursive);
			}
			finally
			{
				linked.Close();
			}
			relativePath = Storage._GetStorageHint(node);
		}

		public void Close()
		{
			if (_writer == null)
				return;
			_writer.Close();
			_writer = null;
			if (_fileName != null && !_failed)
				File.Copy(_fileName, _fileName + ".lkg", true);
		}

		private void _Open(string fileName)
		{
			_fileName = fileName;
			FileInfo fileInfo = new FileInfo(fileName);
			if (!fileInfo.Directory.Exists)
				fileInfo.Directory.Create();

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			_writer = XmlWriter.Create(fileName, settings);
		}

		private static bool _IsLinked(IStorageProvider node)
		{
			return Storage._GetStorageHint(node) != null && node.Type != null && node.Type.ToLower() == "storagenode";
		}

		/// <summary>
		/// A file's top element carries no attributes: those of a linked node are in its parent's
		/// file.
		/// </summary>
		private void _WriteElement(IStorageProvider node, bool recursive, bool fileRoot)
		{
			if (Storage._IsVolatile(node))
				return;

			_writer.WriteStartElement(XmlConvert.EncodeLocalName(node.Name));
			if (!fileRoot)
			{
				_WriteAttributes(node);
				if (_IsLinked(node))
				{
					_writer.WriteEndElement();
					if ((_settings & StorageNodeSerializationSettings.SerializeLinkedFiles) != 0 && _storage != null)
					{
						string relativePath;
						WriteLinkedNodeData(_storage._GetNodeFilePath(node), node, recursive, out relativePath);
					}
					return;
				}
			}

			if (recursive)
			{
				foreach (string key in node.GetSubItemKeys())
				{
					IStorageProvider child = node.FindKey(key);
					if (child != null && key != Storage._METADATA_KEY_)
						_WriteElement(child, true, false);
				}
			}
			_writer.WriteEndElement();
		}

		private void _WriteAttributes(IStorageProvider node)
		{
			object value = node.Value;

			// the reader hands every attribute of such an element to the object
			XmlCustomSerialization.ISerializable custom = value as XmlCustomSerialization.ISerializable;
			if (custom != null)
			{
				XmlCustomSerialization.Attributes attributes = new XmlCustomSerialization.Attributes();
				custom.Serialize(attributes);
				foreach (DictionaryEntry de in attributes)
					_writer.WriteAttributeString(de.Key.ToString(), de.Value.ToString());
				return;
			}

			string type = node.Type;
			string text = null;
			if (value is string)
			{
				text = (string)value;
				if (type != "string")
					type = null;
			}
			else if (value is int) type = "int";
			else if (value is long) type = "long";
			else if (value is short) type = "short";
			else if (value is double) type = "double";
			else if (value is float) type = "float";
			else if (value is bool) type = "boolean";
			else if (value is DateTime) { type = "date"; text = ((DateTime)value).ToString("o"); }
			else if (value is TimeSpan) { type = "timespan"; text = value.ToString(); }
			else if (value is ZZBitmap) type = "bitmap";
			else if (value != null && !(value is byte[]) && type != "file" && type != "storagenode")
				type = null;
			if (text == null && value is IConvertible)
				text = Convert.ToString(value, CultureInfo.InvariantCulture);

			if (type != null)
				_writer.WriteAttributeString("type", type);
			// the reader takes a src or a value, not both
			if (text != null && Storage._GetStorageHint(node) == null)
				_writer.WriteAttributeString("value", text);

			IStorageProvider metadata = node.FindNodeMetadata();
			if (metadata == null || (_settings & StorageNodeSerializationSettings.SerializeMetadata) == 0)
				return;
			foreach (string key in metadata.GetSubItemKeys())
			{
				IStorageProvider item = metadata.FindKey(key);
				if (item == null || !(item.Value is IConvertible) || key == "type" || key == "value" || key == "name")
					continue;
				_writer.WriteAttributeString(XmlConvert.EncodeLocalName(key), Convert.ToString(item.Value, CultureInfo.InvariantCulture));
			}
		}
	}
}
