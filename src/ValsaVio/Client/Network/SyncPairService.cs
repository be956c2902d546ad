/*
 * Downloads the data for one storage node and writes it back into the client store. Read copies
 * the response into memory because the network stream closes afterwards. DeserializeDataStream
 * then picks a handler from the received MIME type. XML or text is parsed into the node, an image
 * is saved to a file and wrapped as a bitmap value, and octet-stream content is saved as a file.
 * Update, Disable and ClearData let the owner trigger, stop or reset the cycle.
 */
using System;
using System.IO;

using ValsaVio;
using ValsaVio.Client;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
	public class SyncPairService : ReceiverService
	{
		private Stream _receivedData;
		private readonly string _nodeAddress;

		public override string ToString()
		{
			return "SyncPairService: " + base.Address;
		}

		public string NodeAddress
		{
			get { return _nodeAddress; }
		}

		public Stream Data
		{
			get { return _receivedData; }
		}

		public SyncPairService(Package owner, string url, StorageProviderReference node,
		                        TimeSpan serviceInterval, TimeSpan initialWait)
			 : base(owner, url, null, serviceInterval, initialWait)
		{
			// Only the address is kept, and the node is reopened from the store root when the data
			// is deserialized.
			_nodeAddress = node.Address;
		}

		public void ClearData()
		{
			// Also resets the base class's ready flag, so the cleared data is not treated as
			// pending.
			_dataReady = false;
			_receivedData = null;
		}

		public void Disable()
		{
			this.Enabled = false;
		}

		public void Update()
		{
			LOG.INFO(string.Format("Initiating update: {0}", this));
			// Zeroing the wait makes the request due now instead of after the remaining interval.
			this.TimeToService = TimeSpan.Zero;
		}

		public override void PreProcessRequest(ValsaVio.Client.Network.Connection connection)
		{
			// The request is sent with no content type.
			connection.Request.ContentType = (string)null;
		}

		public override long Read(Stream receiveStream)
		{
			// We need to make a copy of the stream here because the input stream gets closed
			// as soon as this function call ends.
			_receivedData = new MemoryStream(1024 * 16);

			byte[] buffer = new byte[1024];
			int totalread = 0;
			int num;

			while ((num = receiveStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				_receivedData.Write(buffer, 0, num);

				totalread += num;
			}
			// The copy is rewound so the deserializers read from the start; the return value is
			// the total byte count.
			_receivedData.Position = 0;

			return totalread;
		}

		public void DeserializeDataStream()
		{
			if (Data == null)   return;

			string mime = MimeReceived;
			// The checks run in order and later matches win: "image/svg+xml" becomes "image",
			// "text/xml" becomes "xml", and anything unmatched falls to the XML parser.
			if (MimeReceived.IndexOf("text") != -1)
				mime = "text";
			if (MimeReceived.IndexOf("xml") != -1)
				mime = "xml";
			if (MimeReceived.IndexOf("image") != -1)
				mime = "image";
			if (MimeReceived == "application/octet-stream")
				mime = "file";

			string filePath = null;

			StorageProviderReference node = ClientStore._Root.OpenKey(_nodeAddress).GetNonVolatileReference();
			XmlStorageNodeReader reader = null;

			switch( mime )
			{
				case "text" :
				case "xml" :
				default:
					try
					{
						reader = new XmlStorageNodeReader(Data, ClientStore.Store, StorageNodeSerializationSettings.clientSecondLevelDataSet);

						reader.ReadNode( node );
					}
					catch (Exception e)
					{
                        // A parse failure is only logged; the node keeps whatever the reader wrote
                        // before the error.
                        LOG.INFO("HTTP request OK but failed to parse XML for " + this);
					}
					finally
					{
						if (reader != null)
							reader.Close();
					}
					break;

				case "image":
					filePath = ClientStore.Store._CreateNodeDataPath(node, null);
                    LOG.INFO("Writing stream to file: " + filePath);
                    PathUtil.WriteStreamToFile(Data, filePath);
					// The value is loaded from the saved file, not from the stream.
					node.Value = new ZZBitmap(filePath);
					if (node.Type != "bitmap")
						node.Type = "bitmap";
					LOG.INFO("SyncPairService success (Bitmap): " + this);
					break;

				case "file":
					// Write the file directly to disk and set the node's value to the
					// new value, so that the nodes with a value of type "file" will have
					// as their value, the downloaded file. 
					filePath = ClientStore.Store._CreateNodeDataPath(node, null);
					PathUtil.WriteStreamToFile(Data, filePath);
					// The value is assigned back to itself after the file is written to the node's
					// data path.
					node.Value = node.Value;
					if (node.Type != "file")
						node.Type = "file";
					LOG.INFO("SyncPairService success (file): " + this);
					break;
			}
		}

		/// <summary>
		/// Creates the directory if it is missing, truncates any existing file, and copies the
		/// stream in 1 KB chunks until Read returns 0.
		/// </summary>
		internal void _WriteStreamToFile(Stream s, string filePath)
		{
			FileInfo fi = new FileInfo(filePath);
			if (!fi.Directory.Exists)
				fi.Directory.Create();

			FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			var buffer = new byte[1024];
			int count;
			do
			{
				count = s.Read(buffer, 0, buffer.Length);
				if( count > 0 )
				    fs.Write(buffer, 0, count);

			} while (count > 0);
			fs.Close();
		}
	}
}
