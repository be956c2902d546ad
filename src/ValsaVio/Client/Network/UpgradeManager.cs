using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
	public class UpgradeManager : PeriodicServiceBase
	{
		#region Constants

		/// <summary>
		/// Key in ClientStore that holds the folder of a fully downloaded upgrade. When present at
		/// construction, no new download is attempted.
		/// </summary>
		public const string UPGRADE_LOCATION_STORE_PATH = "/upgrade/location";

		// Wait a few seconds while the app initializes.
		private const int _INITIAL_WAIT_ = 5;
		private const int _MAX_RETRIES_ = 4;
		/// <summary>
		/// Seconds: 86400 is one day between checks for a new manifest.
		/// </summary>
		private const int _UPGRADE_MANAGER_DOWNLOAD_CHECK_PERIOD_ = 86400;
		/// <summary>
		/// Seconds: 300 is five minutes between file downloads while an upgrade is in progress.
		/// </summary>
		private const int _UPGRADE_MANAGER_ACTIVE_DOWNLOAD_PERIOD_ = 300;
		private const string _UPGRADE_MANAGER_MANIFEST_NAME_ = "UpgradeManifest.xml";

		#endregion

		#region Fields

		/// <summary>
		/// Set by Create. Start and Stop do nothing until Create has run, and a second Create
		/// replaces the instance.
		/// </summary>
		private static UpgradeManager _StaticInstance;
		private static string _UpgradeDisplayText = "Welreto requires an upgrade";

		// App Callbacks
		private UpgradeManager.UpgradeAvailable _Callback;

		/// <summary>
		/// null indicates that no download has taken place.  Non-Null = Directory activly being downloaded.
		/// </summary>
		private string _DownloadDirectory = null;
		private string[] _FileList = null;
		private int _FileCount;
		private int _CurFile;
		private int _Retries;

		// An upgrade is ready to be installed
		private static bool _Upgrading = false;

		#endregion

		#region Service Management

		public static void Create(UpgradeManager.UpgradeAvailable callback)
		{
			// The callback is posted to the UI queue once the download completes, so it must exist
			// up front.
			CONSTRAINT.REQUIRE(null != callback, "An UpgradeAvailable callback is required.");
			_StaticInstance = new UpgradeManager(callback);
		}

		public static void Start()
		{
			if (null != _StaticInstance)
			{
				ServiceManager svrMgr = Network.GetDefaultServiceManager();
				svrMgr.AddService(_StaticInstance);
			}
		}

		public static void Stop()
		{
			if (null != _StaticInstance)
			{
				ServiceManager svrMgr = Network.GetDefaultServiceManager();
				svrMgr.RemoveService(_StaticInstance);
			}
		}

		#endregion

		#region Properties

		public static bool UpgradeWaiting
		{
			get { return _Upgrading; }
		}

		public static string UpgradeDisplayText
		{
			get { return _UpgradeDisplayText; }
		}

		#endregion

		#region IProcessMessages Members

		/// <summary>
		/// One step per service tick. With no download folder, fetch the manifest. Otherwise fetch
		/// the next file, or go back to the daily interval once all files are in. Once _Upgrading
		/// is set, every later tick does nothing.
		/// </summary>
		public override void ProcessMessage(Connection connection)
		{
			// If an upgrade is waiting, there is nothing else to do.
			if (!_Upgrading)
			{
				if (null == _DownloadDirectory)
					DownloadManifest(connection);
				else if (_CurFile < _FileCount)
					DownloadNextFile(connection);
				else
					ServiceInterval = new TimeSpan(0, 0, _UPGRADE_MANAGER_DOWNLOAD_CHECK_PERIOD_);

				base.ProcessMessage(connection);

				// No upgrade is waiting.  But we downloaded a valid one.
				if ((null != _DownloadDirectory) && (_CurFile >= _FileCount))
				{
					LOG.INFO("A Welreto upgrade is ready to be installed");
					IStorageProvider upgradePath = ClientStore._Root.OpenKey(UPGRADE_LOCATION_STORE_PATH);
					upgradePath.Value = _DownloadDirectory;
					_Upgrading = true;

					// Post up the callback
					Hashtable parms = new Hashtable();
					// These key names must match the lookups in _NotifyUpgradeAvailable.
					parms.Add("UAcallback", _Callback);
					parms.Add("UAcaller", this);
					ThreadManager.UIProcessQueue.EnqueueItem(
						this.GetHashCode().ToString(),
						new StorageNodeEventHandler(_NotifyUpgradeAvailable),
						parms);
				}
			}
		}

		public override string ToString()
		{
			if (null == _DownloadDirectory)
				return "UpgradeManager [idle]";
			else if (-1 == _CurFile)
				return "UpgradeManager [processing upgrade manifest]";
			else if (_CurFile < _FileCount)
				return "UpgradeManager [downloading file " + (_CurFile + 1) + " of " + _FileCount + "]";
			else
				return "UpgradeManager [upgrade ready]";
		}

		#endregion

		#region Private Methods

		private static string UpgradeManagerUrl
		{
			// The client version is part of the URL, so the server answers per installed version.
			get { return "ClientUpgrade/" + GlobalStore.ClientVersion; }
		}

		private UpgradeManager(UpgradeManager.UpgradeAvailable callback) :
			base((Package)null, Network.HostUri + UpgradeManagerUrl,
			"text/xml",
			new TimeSpan(0, 0, _UPGRADE_MANAGER_DOWNLOAD_CHECK_PERIOD_),
			new TimeSpan(0, 0, _INITIAL_WAIT_))
		{
			_Callback = callback;

			ResetDownloadState();

			// Check to see if there's an upgrade waiting
			IStorageProvider upgradePath = ClientStore._Root.FindKey(UPGRADE_LOCATION_STORE_PATH);
			if (null != upgradePath)
			{
				LOG.INFO("A previously downloaded Welreto upgrade is ready to be installed");
				_Upgrading = true;
			}
		}

		/// <summary>
		/// Deletes any partial download folder recursively and returns to the idle state. The next
		/// tick starts over from the manifest.
		/// </summary>
		private void ResetDownloadState()
		{
			if (null != _DownloadDirectory)
			{
				// Delete the directory if it already exists.
				Directory.Delete(_DownloadDirectory, true);
				_DownloadDirectory = null;
			}
			_Retries = 0;
			_FileCount = 0;
			// -1 marks the manifest stage, which ToString reports.
			_CurFile = -1;	// manifest file

		}

		private void DownloadManifest(Connection connection)
		{
			try
			{
				string thisEtag;

				Stream receiveStream = OpenStream(connection, Address, out thisEtag, DateTime.MinValue);
				// Any status other than OK leaves _DownloadDirectory null. The manifest is asked
				// for again at the next interval, with nothing written to disk.
				switch (connection.StatusCode)
				{
					case HttpStatusCode.OK:
						CreateUpgradeDirectory();

						string manifestPath = _DownloadDirectory + @"\" + _UPGRADE_MANAGER_MANIFEST_NAME_;
						WriteStreamToFile(receiveStream, manifestPath);

						// Gather the file list
						XmlDocument doc = new XmlDocument();
						// With no resolver, the manifest cannot pull in external DTDs or entities.
						doc.XmlResolver = null;
						doc.Load(manifestPath);

						// Currently only the root element if looked at.  But the configuration allows for
						// a bundled collection of versioned files.  So for now assigne all attributes now
						// that we are only doing one.
						_FileList = new string[1];
						_FileCount = 0;

						// take the package node only until we can handle more than one.
						XmlNodeList xNodes = doc.GetElementsByTagName("Package");

						if (null == xNodes)
						{
							LOG.INFO("No upgrade package specified in manifest! Ignoring upgrade.");
							ResetDownloadState();
							return;
						}
						// Exactly one Package element is accepted, because _FileList holds a
						// single entry.
						if (1 != xNodes.Count)
						{
							LOG.INFO("Invalid number of upgrade packages specified in manifest! Ignoring upgrade.");
							ResetDownloadState();
							return;
						}

						XmlAttributeCollection xAttrs = xNodes[0].Attributes;
						XmlAttribute xAttr = xAttrs["name"];
						if (null != xAttr && null != xAttr.Value && !xAttr.Value.Equals("") && IsRelativeFileName(xAttr.Value))
						{
							_FileList[_FileCount] = xAttr.Value;
							++_FileCount;
						}
						else
						{
							LOG.INFO("Invalid upgrade package specified in manifest! Ignoring upgrade.");
							ResetDownloadState();
							return;
						}

						// Look for the DialogText element for the display string
						// for the Upgrade Dialog prompt.
						LOG.INFO("Looking for DialogText");

						XmlNodeList dialogTextNodes = doc.GetElementsByTagName("DialogText");
						if(null != dialogTextNodes && dialogTextNodes.Count > 0) {
							LOG.INFO("Found DialogText");
							// Just take the first one.
							string dialogText = dialogTextNodes[0].InnerText;
							if (null != dialogText) {
								LOG.INFO("DialogText: " + dialogText);
								// Static, so the first DialogText element of the most recent
								// manifest is shared by every reader of UpgradeDisplayText.
								_UpgradeDisplayText = dialogText;
							}
						} else {
							LOG.INFO("No DialogText");
						}

						_CurFile = 0;	// ready to download files
						// File downloads now run every five minutes instead of daily.
						ServiceInterval = new TimeSpan(0, 0, _UPGRADE_MANAGER_ACTIVE_DOWNLOAD_PERIOD_);

						break;
					default:
						// not sensitive to not found...on the download side that means there is no upgrade waiting.
						break;
				}
			}
			catch (Exception x)
			{
				LOG.INFO("Error downloading manifest file " + Address + ": " + x);
				// Any failure, including a bad manifest, discards the folder so the next tick
				// starts clean.
				ResetDownloadState();
			}
			finally
			{
				// Released on every path, including the early returns above.
				connection.Release();
			}
		}

		private void DownloadNextFile(Connection connection)
		{
			// The manifest name is used both as a path under HostUri and as a path under the
			// download folder. WriteStreamToFile creates any subfolders it names.
			string fileName = _FileList[_CurFile];
			string fileUrl = Network.HostUri + fileName;
			try
			{
				string thisEtag;

				Stream receiveStream = OpenStream(connection, fileUrl, out thisEtag, DateTime.MinValue);
				switch (connection.StatusCode)
				{
					case HttpStatusCode.OK:
						WriteStreamToFile(receiveStream, _DownloadDirectory + @"\" + fileName);

						// success: move to the next file and set the retries back to 0
						++_CurFile;
						// _Retries counts consecutive failures of the current file across ticks.
						_Retries = 0;
						break;
					default:
						++_Retries;
						break;
				}
			}
			catch (Exception x)
			{
				LOG.INFO("Error downloading upgrade file " + fileUrl + ": " + x);
				++_Retries;
			}
			finally
			{
				connection.Release();
			}

			// More than 4 means the fifth consecutive failure abandons the whole upgrade and
			// deletes what was downloaded.
			if (_Retries > _MAX_RETRIES_)
			{
				LOG.INFO("Failed to download " + fileUrl + " " + _INITIAL_WAIT_ + " times. Abandoning upgrade.");
				ResetDownloadState();
			}
		}

		private static bool IsRelativeFileName(string name)
		{
			if (System.IO.Path.IsPathRooted(name))
				return false;
			foreach (string part in name.Split('/', '\\'))
			{
				if (part.Trim(' ', '.').Length == 0 && part.IndexOf("..") >= 0)
					return false;
			}
			return true;
		}

		private void CreateUpgradeDirectory()
		{
			// Changed directory selection criteria from Running directory to Temporary directory.
			// This should also help performance since temporary and working directories are guarenteed to be on the devices
			// file system and not on a remote or secondary file system (such as an SD card etc.).  Exception is if the 
			// file system is all keyed up by the user.  But in that eventuallity we override the temp location 
			// implicitedly to be the system temp directory.
			string directoryPath = System.IO.Path.GetTempFileName();
			File.Delete(directoryPath); // Delete the temp file...we were really looking for a temp directory
			Directory.CreateDirectory(directoryPath);
			_DownloadDirectory = directoryPath;
		}

		private void WriteStreamToFile(Stream s, string filePath)
		{
			// Make sure to create the parent directories if required.
			FileInfo fInfo = new FileInfo(filePath);
			if (!fInfo.Directory.Exists)
				fInfo.Directory.Create();

			// FileMode.Create truncates a file left by an earlier attempt.
			using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
			{
				byte[] buffer = new byte[1024];

				int bytesRead;

				do
				{
					// Read returning 0 marks the end of the stream. Data is copied in chunks of
					// 1024 bytes.
					bytesRead = s.Read(buffer, 0, buffer.Length);
					if (bytesRead > 0)
						fs.Write(buffer, 0, bytesRead);
				} while (bytesRead > 0);
				fs.Close();
			}
		}

		// DANGER!		this method CANNOT run on the network thread, it would crash!!!

		internal static void _NotifyUpgradeAvailable(IStorageProvider qEntry)
		{
			// Runs on the UI thread from UIProcessQueue. The entry carries the values added in
			// ProcessMessage.
			UpgradeManager.UpgradeAvailable callback = qEntry["UAcallback"] as UpgradeManager.UpgradeAvailable;
			object caller = qEntry["UAcaller"] as object;
			if (null != callback)
				callback(caller);

			// remove op from queue
			ThreadManager.UIProcessQueue.DequeueItem(qEntry);
		}

		public delegate void UpgradeAvailable(object sender);

		#endregion

	}
}
