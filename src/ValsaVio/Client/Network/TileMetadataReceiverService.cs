using System;
using System.IO;

using ValsaVio.Diagnostics;


namespace ValsaVio.Client.Network
{
	/// <summary>
	/// TileMetadataReceiverService reads a tile metadata message,
	/// saves it to the local inbox ( appdata\conversations\messages\ )
	/// and reports the result through a callback.
	/// </summary>
	public class TileMetadataReceiverService : ReceiverService
	{	
		#region Constants
		private const int BUFSIZE = 1024;
		private const string URL_1 = "GetTileMetadata?tileid=";
		private const string URL_2 = "&zzid=";
		protected const string CONVERSTIONS = "conversations/";
		protected const string XML_FILENAME = "message.xml";
		protected const string MESSAGES = CONVERSTIONS + "messages/";
		#endregion

		#region Public Enumerations
		public enum ResultCode { 
			NONE = -1,
			SUCCESS,
			READ_ERROR,
		};
		#endregion

		#region Private Variables
		private string _tileID;
		private string _appDataPath;
		#endregion

		/// <summary>
		/// TileMetadataDownloadCompleted is raised when a read
		/// has succeeded or failed.
		/// </summary>
		public delegate void TileMetadataDownloadCompleted(ResultCode result, string messageId);
		// declare our callback method
		private TileMetadataDownloadCompleted _callback;
		
		#region Protected Variables
		protected string _messageID;
		#endregion 

		#region Intervals
		protected static TimeSpan RETRY_INTERVAL = TimeSpan.FromHours(12);
		protected static TimeSpan INITIAL_WAIT = TimeSpan.FromSeconds(0);
		#endregion Intervals

		/// <summary>
		/// Fetches the metadata message of tileID once, retrying after RETRY_INTERVAL on failure.
		/// </summary>
		public TileMetadataReceiverService(string tileID, string zzid, TileMetadataDownloadCompleted callback)
			: base(null, Network.HostUri + URL_1 + tileID + URL_2 + zzid, "application/octet-stream",
				RETRY_INTERVAL, INITIAL_WAIT)
		{
			IsOneShot = true;
			RetryEnabled = true;
			_tileID = tileID;
			_appDataPath = ClientStore.RootStorePath;
			_callback = callback;
		}

		/// <summary>
		/// PreProcessRequest
		/// </summary>
		/// <param name="connection">
		/// Connection
		/// </param>
		public override void PreProcessRequest(ValsaVio.Client.Network.Connection connection) {}

		/// <summary>
		/// Read -> ReadInboxMessage
		/// </summary>
		/// <param name="receiveStream">
		/// Stream
		/// </param>
		/// <returns>
		/// long
		/// </returns>
		public override long Read(Stream receiveStream) {
			// A null stream raises no callback; the return value is always -1.
			if(receiveStream!=null)
				if(ReadInboxMessage(receiveStream))
					_callback(ResultCode.SUCCESS, _messageID);
				else
					_callback(ResultCode.READ_ERROR, null);
			return -1;
		}

		#region Protected Methods
		/// <summary>
		/// ReadInboxMessage
		/// </summary>
		/// <param name="receiveStream">
		/// Stream
		/// </param>
		/// <returns>
		/// bool
		/// </returns>
		protected bool ReadInboxMessage(Stream receiveStream)
		{
			string dir = "";
			string file = "";
			bool dirSuccess = true;

			// make folder for message
			try {
				// If directory does not exist, create it. 
				_messageID = "msg_" + InboxMessageManager.ReadName(receiveStream, 
																														 InboxMessageManager._Encoding.Unknown);
				// Names that contain a path part or ".." are rejected so the message folder stays
				// under the messages folder.
				if(System.IO.Path.GetFileName(_messageID) != _messageID || _messageID.IndexOf("..") >= 0)
					throw new ArgumentException("Invalid inbox message name: " + _messageID);
				dir = _appDataPath + @"\conversations\messages\" + _messageID + @"\";
				file = dir + XML_FILENAME;
				DirectoryInfo di = Directory.CreateDirectory(dir);
			} catch(Exception ex) {
				LOG.INFO("Unable to create folder for inbox message. Error: " + ex.Message);
				dirSuccess = false;
			}

			if(dirSuccess) { 
				int type;
				string name;
				dirSuccess = InboxMessageManager.ReadInboxData(dir, file, receiveStream, out type, out name);
				// The type check runs even when reading failed.
				CONSTRAINT.ENSURE(type == (int)InboxMessageManager._MessageType.TILE_METADATA,
													"TileMetadataReceiver received an invalid message type. type=" + type);
				// The message is added to the store only after its data was read and saved.
				if (dirSuccess) dirSuccess = InboxMessageManager.AddMessageToStore(file, _messageID, false);
			}

			// The stream is closed on every path, including failures.
			if(receiveStream != null) receiveStream.Close();
			return dirSuccess;
		}
		#endregion Protected Methods
	}
}
