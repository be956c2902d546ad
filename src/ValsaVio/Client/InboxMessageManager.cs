using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
	/// <summary>
	/// Reads inbox messages into the store and keeps the inbox lists.
	///
	/// INBOX MESSAGE FORMAT (the body of GET GetMessage/{zzid}/1/1 and of GET GetTileMetadata?...),
	/// bytes in this order:
	///   1. Name line: the message name followed by CR LF ("\r\n"; a bare LF also ends it).
	///      GetMessage sends the name Base64-encoded (Base64 of its UTF-8 bytes); GetTileMetadata sends
	///      it as plain UTF-8. The client keeps the message under "msg_" + name, so the name must not
	///      hold '\', '/', ':' or "..".
	///   2. One or more file records, up to the end of the body. Each record is:
	///        file name (UTF-8, no path) CR LF
	///        length in bytes (ASCII decimal) CR LF
	///        exactly that many bytes of file data.
	///      Files are saved in the message folder (<RootStorePath>\conversations\messages\msg_<name>\).
	///      One record must be named "message.xml". It is storage XML (root element name ignored,
	///      child element = key, "type" and "value" attributes, other attributes go to metadata) and
	///      holds msg_type (1 = tile message, 2 = remove tile tile_id, 3 = tile metadata) and tile_id.
	///      For types 1 and 3 its root children become conversations/messages/msg_<name>/data and must
	///      be exactly these 14: msg_type, msg_id, user, to, date, text, name, tile_id, desc,
	///      desc_long, tile_type, version, thumb and quarter (type="bitmap" src="file name of
	///      another record").
	/// Inbox lists (conversations/inbox-list, conversations/deleted-list): children keyed by an
	/// 8-digit number in arrival order, valued with the message id, and a "count" child holding the
	/// next number (it sorts last).
	/// </summary>
	public static class InboxMessageManager
	{
		public enum _Encoding
		{
			Unknown,
			BASE64
		}

		public enum _MessageType
		{
			TILE_MESSAGE = 1,
			REMOVE_TILE = 2,
			TILE_METADATA = 3
		}

		private const string MESSAGE_FILE = "message.xml";
		private const string COUNT_KEY = "count";

		/// <summary>
		/// The tile whose detail is open in the zero menu, empty when none.
		/// </summary>
		public static string InUseTileID = String.Empty;

		/// <summary>
		/// Reads one line from the stream, a byte at a time so that nothing after it is consumed.
		/// </summary>
		private static string ReadLine(Stream stream)
		{
			MemoryStream line = new MemoryStream();
			int b;
			while ((b = stream.ReadByte()) != -1 && b != '\n')
			{
				if (b != '\r')
					line.WriteByte((byte)b);
			}
			if (b == -1 && line.Length == 0)
				return null;
			return Encoding.UTF8.GetString(line.ToArray(), 0, (int)line.Length);
		}

		public static string ReadName(Stream stream, _Encoding encoding)
		{
			string name = ReadLine(stream);
			CONSTRAINT.ENSURE(name != null, "Inbox message has no name");
			if (encoding == _Encoding.BASE64)
			{
				byte[] bytes = Convert.FromBase64String(name.Trim());
				name = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
			}
			return name;
		}

		/// <summary>
		/// Saves the file records of a message into dir (message.xml as file) and reads msg_type and
		/// tile_id from it. Returns false when the data could not be read.
		/// </summary>
		public static bool ReadInboxData(string dir, string file, Stream stream, out int type, out string tileId)
		{
			type = -1;
			tileId = "";
			try
			{
				string name;
				while ((name = ReadLine(stream)) != null)
				{
					if (name.Length == 0)
						continue;
					if (System.IO.Path.GetFileName(name) != name || name.IndexOf("..") >= 0)
						throw new ArgumentException("Invalid inbox file name: " + name);
					int size = Int32.Parse(ReadLine(stream));
					string path = (name == MESSAGE_FILE) ? file : dir + name;
					FileStream fp = new FileStream(path, FileMode.Create);
					try
					{
						byte[] buffer = new byte[1024];
						int bytesRead;
						while (size > 0 && (bytesRead = stream.Read(buffer, 0, Math.Min(size, buffer.Length))) > 0)
						{
							fp.Write(buffer, 0, bytesRead);
							size -= bytesRead;
						}
					}
					finally
					{
						fp.Close();
					}
					CONSTRAINT.ENSURE(size == 0, "Inbox file " + name + " is truncated");
				}

				XmlTextReader xmlReader = new XmlTextReader(file);
				try
				{
					while (xmlReader.Read())
					{
						string key = xmlReader.Name;
						if (xmlReader.NodeType != XmlNodeType.Element || (key != "msg_type" && key != "tile_id"))
							continue;
						string value = xmlReader.GetAttribute("value");
						if (value == null && !xmlReader.IsEmptyElement)
							value = xmlReader.ReadString();
						if (key == "msg_type")
							type = Int32.Parse(value);
						else
							tileId = value;
					}
				}
				finally
				{
					xmlReader.Close();
				}
				return type != -1;
			}
			catch (Exception e)
			{
				LOG.INFO("Error reading inbox data: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Reads a saved message.xml into conversations/messages/msgId/data. Messages that came
		/// zipped from the inbox are also added to the inbox list.
		/// </summary>
		public static bool AddMessageToStore(string file, string msgId, bool isZipped)
		{
			XmlStorageNodeReader reader = null;
			try
			{
				ClientStore._Root.DeleteKey("conversations/messages/" + msgId + "/data");
				IStorageProvider message = ClientStore._Root.OpenKey("conversations/messages/" + msgId);
				// the message's own store file lives in its folder, so the bitmaps' src resolve there
				message.Type = "storagenode";
				Storage._SetStorageHint(message, @"conversations\messages\" + msgId + @"\storagenode.xml");
				IStorageProvider data = message.OpenKey("data");

				reader = new XmlStorageNodeReader(file, ClientStore.Store, StorageNodeSerializationSettings.All);
				reader.ReadNode(data);
			}
			catch (Exception e)
			{
				LOG.INFO("Error adding inbox message " + msgId + " to the store: " + e.Message);
				return false;
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}

			if (isZipped)
				AddToList("/inbox", msgId);
			return true;
		}

		/// <summary>
		/// The keys of a list node in order; the last one is the counter.
		/// </summary>
		public static ArrayList GetSortedTileKeys(string rootListKey)
		{
			IStorageProvider list = ClientStore._Root.FindKey(rootListKey);
			if (list == null)
				return null;
			ArrayList keys = new ArrayList(list.GetSubItemKeys());
			keys.Remove(Storage._METADATA_KEY_);
			keys.Sort(StringComparer.Ordinal);
			return keys;
		}

		/// <summary>
		/// Appends msgId to conversations/[listName]-list, e.g. "/deleted" or "/inbox".
		/// </summary>
		public static void AddToList(string listName, string msgId)
		{
			IStorageProvider list = ClientStore._Root.OpenKey("conversations" + listName + "-list");
			lock (list)
			{
				IStorageProvider count = list.OpenKey(COUNT_KEY);
				int next = (count.Value == null) ? 0 : Convert.ToInt32(count.Value);
				list.OpenKey(next.ToString("D8")).Value = msgId;
				count.Value = next + 1;
			}
		}

		private static void RemoveFromList(string listKey, string msgId)
		{
			IStorageProvider list = ClientStore._Root.FindKey(listKey);
			if (list == null)
				return;
			foreach (string key in list.GetSubItemKeys())
			{
				IStorageProvider item = list.FindKey(key);
				if (key != COUNT_KEY && item != null && msgId.Equals(item.Value))
					list.DeleteKey(key);
			}
		}

		public static void RemoveInboxMessage(string msgId)
		{
			RemoveFromList("conversations/inbox-list", msgId);
		}

		/// <summary>
		/// Drops the message's place in the zoom space when it still names posn.
		/// </summary>
		public static void RemoveFromZoomSpace(string msgId, string posn)
		{
			IStorageProvider position = ClientStore._Root.FindKey("conversations/messages/" + msgId + "/position");
			if (position != null && posn.Equals(position.Value))
				ClientStore._Root.DeleteKey("conversations/messages/" + msgId + "/position");
		}
	}
}
