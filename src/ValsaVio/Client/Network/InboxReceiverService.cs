using System;
using System.IO;
using System.Text;
using System.Xml;

using ValsaVio.Client;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{

	

	/// <summary>
	/// Receiver class, which receives all the messages from the server and when downloaded, sends an ACK back.
	/// This class also has call back methods, which notify the subscribers when an inbox message is downloaded, 
	/// or when a service request is received
	/// CALLBACKS CURRENTLY RAISED: 
	/// 1) onMessageReceived	: When a new message is received from the server. Regardless of the type of message downloaded.
	/// INTERNAL CALLBACKS: 
	/// 1) Download all the inbox files to the client (per the new File System standards)
	/// 2) Send ACKs back when each message is downloaded
	/// </summary>
	public class InboxReceiverService : InboxServiceBase
	{		
		private const int BUFSIZE = 1024;	//1K
		private const int REMOVE_TILE = 1;	//Msg Type
		
		private const string URL_GET = "GetMessage/";
		private const string URL_ACK = "AckMessage/";

		//Delegate to process service requests

		public delegate void InboxServiceRequest(string tileID, int requestId);

		public event System.EventHandler onMessageReceived;
			
		private string _queryCount;
		private string _requestOneMsg;
		private string _ackOneMsg;
		private InboxReceiverService.InboxServiceRequest _serviceRequestCallback;

		
		public InboxReceiverService(Package package, string baseURL, string userId, InboxServiceRequest serviceRequestCallback)
			: base(package, baseURL + URL_GET, "application/octet-stream")
		{
			_queryCount = baseURL + URL_GET + userId + "/Count";
			_requestOneMsg = baseURL + URL_GET + userId + "/1/1";
			_ackOneMsg = baseURL + URL_ACK + userId + "/1/1";
			_serviceRequestCallback = serviceRequestCallback;			
		}

		/// <summary>
		/// Drains the inbox one message at a time while the server reports a count above zero. Only
		/// type 1 messages are ACKed. A type -1 (read failure) ends the loop; other types, such as
		/// 2, are not ACKed.
		/// </summary>
		public override void ProcessMessage(Connection connection)
		{
			bool newMsgReceived = false;

			try
			{
				while (GetMessageCount(connection) > 0) 
				{
					int msgType = ReadInboxMessage(connection);

					if (msgType == REMOVE_TILE)
					{
						newMsgReceived = true;
						AckMessage(connection);
					}
					else if (msgType == -1)
					{
						break;
					}
				}

				if (newMsgReceived)
				{
					OnMessageReceived();
				}
			}
			finally
			{
				// The connection is released before the base class processes the message, which
				// schedules the next periodic run.
				connection.Release();
				base.ProcessMessage(connection);
			}
		}		

		/// <summary>
		/// Send an ACK back to the server
		/// </summary>
		private void AckMessage(Connection connection)
		{
			try 
			{
				string contentType;
				Stream receiveStream = OpenStream(connection, _ackOneMsg, out contentType,
					DateTime.MinValue);
				receiveStream.Close();
			} 
			catch(Exception e)
			{
				LOG.INFO("Error ACKing inbox message: " + e.Message);
				throw e;
			}
		}
		
		private int GetMessageCount(Connection connection)
		{
			string contentType;
			int result = 0;
			Stream receiveStream = OpenStream(connection, _queryCount, out contentType,
				DateTime.MinValue);

			if(receiveStream != null)
			{
				try 
				{
					byte[] array = new byte[BUFSIZE];
					int bytesRead = receiveStream.Read(array, 0 , BUFSIZE);
					// Drops the last two bytes, taken to be a trailing CRLF. A response shorter
					// than 2 bytes makes the count negative and throws, which yields 0.
					String response = Encoding.ASCII.GetString(array,0,bytesRead -2);
					receiveStream.Close();
					result = Int32.Parse(response);
				}
				catch(Exception e)
				{
					LOG.INFO("GetCount on inbox failed: " + e.Message);
					result = 0;
				}
			}
			else
				LOG.INFO("GetCount on inbox failed: No response received");

			return result;
		}

		private int ReadInboxMessage(Connection connection)
		{  
			
			string dirDest = "";
			string zipPath = "";
			string messageFolder = "";
			int type = -1;
			string contentType;
			bool status = true;
			string tileId;
			Stream receiveStream = OpenStream(connection, _requestOneMsg, out contentType, DateTime.MinValue);
			try 
			{
				CONSTRAINT.ENSURE(receiveStream != null, "Get message on inbox receiving failed");

				messageFolder = "msg_" + InboxMessageManager.ReadName(receiveStream, InboxMessageManager._Encoding.BASE64);

				// Rejects path separators and drive colons so the server-supplied name cannot
				// point outside the messages folder.
				if (messageFolder.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
					throw new ArgumentException("Invalid inbox message name: " + messageFolder);

				dirDest = ClientStore.RootStorePath + @"\conversations\messages\" + messageFolder + @"\"; 
				zipPath = dirDest + "message.xml";

				DirectoryInfo di = Directory.CreateDirectory(dirDest);
			} 
			catch (Exception e) 
			{ 
				LOG.INFO("Unable to create folder for inbox message. Error: "+e.Message);
				status = false;
			}

			if (status == true) 
			{
				// If folder creation failed, the message body is never read, type stays -1, and
				// the caller stops draining.
				status = InboxMessageManager.ReadInboxData(dirDest, zipPath, receiveStream,out type, out tileId );
				if (status) 
				{
					if (type == REMOVE_TILE)
						InboxMessageManager.AddMessageToStore(zipPath, messageFolder, true);		// true for isZipped
					else if (type == 2) 
						_serviceRequestCallback.Invoke(tileId, type);
				}
			}
			
			if (receiveStream != null)
			{
				receiveStream.Close();
			}
			
			return type;
		}		 

		private void ReadXML(string filePath, out int type, out string tileId)
		{
			type = -1;
			tileId = "";

			try {
				bool finished = false;
				bool tileIdFound = false;

				XmlTextReader xmlReader = new XmlTextReader(filePath);

				// Stops once both msg_type and tile_id have been seen, or at the end of the
				// document.
				while(xmlReader.Read() && (!finished || !tileIdFound))
				{
					if(xmlReader.NodeType == XmlNodeType.Element) 
					{
						if (xmlReader.Name == "msg_type") 
						{
							xmlReader.Read();
							type = Int32.Parse(xmlReader.Value);
							finished = true;
						} 
						else if (xmlReader.Name == "tile_id") 
						{
							xmlReader.Read();
							tileId = xmlReader.Value;
							tileIdFound = true;
						}
					}
				}
			} catch (Exception e) {
				LOG.INFO("Error reading inbox XML file");
				throw e;
			}
		}

		// fileSize is the size of the file contained in the receiveStream coming right after this
		private void ReadFile(string fileName, int fileSize, Stream receiveStream)
		{
			int  toBeRead, bytesRead;		
			bool fileFullyRead = false;
			byte[] array = new byte[BUFSIZE];
			FileStream fp = null;
			int remainingBytes = fileSize;

			try
			{
				fp = new FileStream(fileName, FileMode.Create);

				while (!fileFullyRead)
				{				
					// Reads at most 1024 bytes at a time and never beyond fileSize, so any bytes
					// that follow in the stream are left for the next reader. A short stream ends
					// the loop when Read returns 0.
					toBeRead = Math.Min(remainingBytes,BUFSIZE);
					bytesRead = receiveStream.Read(array, 0, toBeRead);
					fp.Write(array, 0, bytesRead);
						
					remainingBytes = remainingBytes - bytesRead;

					if (remainingBytes == 0 || bytesRead <= 0)
						fileFullyRead = true;					
				}
			}
			catch (Exception e)
			{
				LOG.INFO("Error unpacking file " + fileName + " Error: " + e.Message);
			}
			finally
			{
				if (fp != null)
				{
					fp.Flush();
					fp.Close();
				}
			}
		}

		/// <summary>
		/// Called when the message has been received.
		/// Provides a place to raise the MessageReceived event.
		/// </summary>
		protected void OnMessageReceived()
		{
			if (onMessageReceived != null)
				onMessageReceived(this, new EventArgs());
		}
	}
}
