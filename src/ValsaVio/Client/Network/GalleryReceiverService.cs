/*
 * Uses a one-hour interval passed to the base service and fetches gallery data from the
 * PhoneGallery URL into the client store's gallery key. Read deletes and reopens that key, then
 * reads the XML stream into it with the HiddenData and ReadOnlyData flags cleared. Errors are only
 * logged, the completion callback runs in every case, and the returned size is always 0.
 */
using System;
using ValsaVio.Client;
using System.IO;

namespace ValsaVio.Client.Network
{
	public class GalleryReceiverService : ReceiverService
	{
		public delegate void DownloadCompleted();

		private const string URL = "PhoneGallery";
		private static TimeSpan INTERVAL = new TimeSpan(1, 0, 0);
		private const string ERROR = "Error removing stale gallery data";

		private DownloadCompleted _completedCallback;

		public GalleryReceiverService(DownloadCompleted completedCallback)
			:    base(null, Network.HostUri + URL, "application/octet-stream",
				INTERVAL, Network.NoDelayAsynchronous)
		{
			_completedCallback = completedCallback;
		}

		public override void PreProcessRequest(Connection connection)
		{			
		}

		public override long Read(Stream receiveStream)
		{
			int fileSize = 0;
			try
			{
				
				// The old key is deleted first, so new data is never mixed with the previous
				// gallery.
				ClientStore._Root.DeleteKey("gallery");
				IStorageProvider node = ClientStore._Root.OpenKey("gallery");

				StorageNodeSerializationSettings settings = 
					StorageNodeSerializationSettings.AllFlags ^ 
					StorageNodeSerializationSettings.HiddenData ^
					StorageNodeSerializationSettings.ReadOnlyData;

				XmlStorageNodeReader reader = new XmlStorageNodeReader(receiveStream, ClientStore.Store, settings);
				try
				{
					reader.ReadNode(node);
				}
				finally
				{
					reader.Close();
				}
			}
			catch(Exception e)
			{
				ValsaVio.Diagnostics.LOG.INFO("Error receiving gallery: " + e.Message);
			}
			finally
			{
				_completedCallback();
			}

			return fileSize;
		}
	}
}
