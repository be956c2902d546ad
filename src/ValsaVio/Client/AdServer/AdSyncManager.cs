/*
 * Downloads ad manifests and images into a fresh staging AdStore, then swaps it in as the global
 * store and deletes image files that nothing references. Each step does one unit of work and
 * returns the next AdService.ProcessMessageState, so the caller drives the sequence: tile
 * manifests one per call, then the house manifest, image enqueueing, image downloads, and finally
 * the merge. The staging file name is chosen to differ from the live store's, so the live store is
 * left alone until the swap.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using ValsaVio.Client.Network;

namespace ValsaVio.Client.AdServer
{
	/// <summary>
	/// This class downloads and manages ad manifests, images, tile data, and client and server
	/// performance data for the ad service.
	/// </summary>
	public class AdSyncManager
	{
		/// <summary>
		/// Header lines are built as name:value strings, and the tile header has the tile id
		/// appended to the name, so tile 7 with 10 ads gives X-ZZTileId-7:10.
		/// </summary>
		private const string TILE_ID_HEADER	= "X-ZZTileId-";
		private const string HOUSE_ID_HEADER = "X-ZZHouse";
		private const string DISTRIBUTION_ID_HEADER = "X-ZZDistributionCode";
		/// <summary>
		/// Staging store that the manifests and the image queue fill. It is set to null after a
		/// successful merge, so the manifest and image steps need a new manager after that.
		/// </summary>
		private AdStore _new_adstore;
		/// <summary>
		/// Pending tile ids for the current pass. Null means no pass has started, and it is reset
		/// to null when drained so the next pass rebuilds it from the tile list.
		/// </summary>
		private Queue _tiles = null;
		private readonly ImageQueue _imageQueue = new ImageQueue();
		/// <summary>
		/// Ad counts sent as the header value in each tile and house manifest request.
		/// </summary>
		private readonly int EXPECTED_TILE_AD_COUNT = 10;
		private readonly int EXPECTED_HOUSE_AD_COUNT = 10;
		/// <summary>
		/// 120 seconds, applied as the request timeout for each manifest download.
		/// </summary>
		private readonly int ADSERVICE_TIMEOUT_MS = 120 * 1000;
		private const string ADMANIFEST_URL	= "AdManifest";
		private const string ADIMAGE_URL = "AdImage";
        private readonly string _distributor_header = null;

        public AdSyncManager(ValsaVio.Client.Storage clientstore)
		{
            // The backup name is the chosen file name without .xml, so ads_1.xml gives ads_1.
            string tempfile = getNextFileName();
            string backupname = "_ads_";
            if (null != tempfile)
                backupname = tempfile.Replace(".xml", "");

            _new_adstore = new AdStore(backupname, tempfile, ValsaVio.Client.ClientStore.RootStorePath, "ads\\images", clientstore);

            // If the stored value is not a string, the as-cast yields null and String.Format
            // writes it as empty, so the header becomes X-ZZDistributionCode: with no value.
            object distributionKey = ValsaVio.Client.ClientStore._Root.OpenKey("/user/distributor").Value as string;

            _distributor_header = String.Format("{0}:{1}",DISTRIBUTION_ID_HEADER , distributionKey);
        }

        private const string STORE_DISTRIBUTOR_PATH = "/user/distributor";

        /// <summary>
        /// Flips the live store's numeric suffix. ads_0.xml gives ads_1.xml, and any other number
        /// gives ads_0.xml. A non-numeric suffix gives ads_2.xml, no underscore gives ads_0.xml,
        /// and a file missing from disk gives ads_3.xml. A store with no file name is treated as
        /// ads_X.xml.
        /// </summary>
        private static string getNextFileName()
        {
            AdStore store = GlobalAdStore.SingletonAdStore;
            string curentAdStoneFileName = store.get_StorageFile();
            string storedir = ValsaVio.Client.ClientStore.RootStorePath;

            if (curentAdStoneFileName == null || curentAdStoneFileName.Length <= 0)
                curentAdStoneFileName = "ads_X.xml";

            if (!Directory.Exists(storedir))
            {
                Directory.CreateDirectory(storedir);
            }

            string currentAdStorePath = System.IO.Path.Combine(storedir, curentAdStoneFileName);

            string newFileName;

            string temp = curentAdStoneFileName.Replace(".xml", "");
            string[] temparray = temp.Split('_');

            string adStoreName = temparray[0];

            if (File.Exists(currentAdStorePath))
            {
                if (temparray.Length > 1)

                {
                    try
                    {
                        int currentIndex = int.Parse(temparray[1]);

                        if (currentIndex == 0)
                            newFileName = adStoreName + "_" + (1).ToString();
                        else
                            newFileName = adStoreName + "_" + 0.ToString();
                    }
                    catch (Exception)
                    {
                        //Some other stuff that is not supposed to be!
                        newFileName = adStoreName + "_" + 2.ToString();
                    }
                }
                else
                {
                    newFileName = adStoreName + "_0";
                }
            }
            else
            {
                newFileName = adStoreName + "_" + 3.ToString();
            }


            return newFileName + ".xml";

        }
		/// <summary>
		/// Downloads one tile manifest per call and returns DOWNLOAD_TILE_MANIFEST so the caller
		/// comes back; an empty queue returns DOWNLOAD_HOUSE_MANIFEST. A manifest that fails to
		/// load returns ERROR and that tile is not retried. An exception puts the tile at the back
		/// of the queue before rethrowing, so the remaining tiles are tried first.
		/// </summary>
		internal AdService.ProcessMessageState downloadTileManifests(ValsaVio.Client.Network.Connection connection)
		{
			if(_tiles == null)
			{
				TileMapping[] tiles = TileListMapping.GetTilesOfType(TileMapping.TileType.AdMapsAppTile);
				_tiles = new Queue(tiles.Length);
				foreach(TileMapping tile in tiles)
					_tiles.Enqueue(tile.id);
			}

			if(_tiles.Count == 0)
			{
				_tiles = null;
				return AdService.ProcessMessageState.DOWNLOAD_HOUSE_MANIFEST;
			}

			String tileid = _tiles.Dequeue() as String;
			try
			{
				if(downloadManifestForTile(tileid, connection))
					return AdService.ProcessMessageState.DOWNLOAD_TILE_MANIFEST;
				else
					return AdService.ProcessMessageState.ERROR;
			}
			catch
			{
				ValsaVio.Diagnostics.LOG.DEBUG("[AdSyncManager] Re-enqueing the tile for manifest download: " + tileid);
				_tiles.Enqueue(tileid);
				throw;
			}
		}

		internal AdService.ProcessMessageState downloadHouseManifest(ValsaVio.Client.Network.Connection connection)
		{
			if(downloadManifestForHouse(connection))
				return AdService.ProcessMessageState.ENQUEUE_ADIMAGES_TODOWNLOAD;
			else
				return AdService.ProcessMessageState.ERROR;
		}

		/// <summary>
		/// Handles one image-queue step per call. While ProcessQueueItem returns true the caller is
		/// sent back here, and false moves on to the merge.
		/// </summary>
		public AdService.ProcessMessageState downloadAdImages(ValsaVio.Client.Network.Connection connection)
		{
			bool hasImagesToDownload = _imageQueue.ProcessQueueItem(ADIMAGE_URL, connection);

			if(!hasImagesToDownload)
				return AdService.ProcessMessageState.MERGE_TEMP_TO_LIVE;

			return AdService.ProcessMessageState.DOWNLOAD_ADIMAGES;
		}

		public AdService.ProcessMessageState mergeAdsIntoLive()
		{
			if( mergeTempToLive() )
				return AdService.ProcessMessageState.DONE;
			else
				return AdService.ProcessMessageState.ERROR;
		}

		/// <summary>
		/// When no images are enqueued, the download step is skipped and the merge comes next.
		/// </summary>
		public AdService.ProcessMessageState enqueAdImages(ValsaVio.Client.Network.Connection connection)
		{
            if( _imageQueue.EnqueueAdImagesForDownload(_new_adstore) > 0 )
				return AdService.ProcessMessageState.DOWNLOAD_ADIMAGES;
			else
				return AdService.ProcessMessageState.MERGE_TEMP_TO_LIVE;
		}

		private bool downloadManifestForTile(string tileid, ValsaVio.Client.Network.Connection connection)
		{
			return getTileManifest(tileid, connection, EXPECTED_TILE_AD_COUNT);
		}

		private bool downloadManifestForHouse(ValsaVio.Client.Network.Connection connection)
		{
			return getHouseManifest(connection, EXPECTED_HOUSE_AD_COUNT);
		}

        private bool getHouseManifest(ValsaVio.Client.Network.Connection connection, int adcount)
		{
			return getGenericManifest(String.Format("{0}:{1}", HOUSE_ID_HEADER, adcount.ToString()), connection);
		}
		private bool getTileManifest(string tileid, ValsaVio.Client.Network.Connection connection, int adcount)
		{
			return getGenericManifest(String.Format("{0}:{1}", TILE_ID_HEADER+tileid, adcount.ToString()), connection);
		}

		/// <summary>
		/// Binds the connection for a GET of AdManifest, adds both headers, sets the timeout,
		/// sends, and loads the response into the staging store. It returns the load result.
		/// Exceptions are logged and rethrown, and in every case the stream is closed and the
		/// connection released so the next step can bind again.
		/// </summary>
		private bool getGenericManifest(string header, ValsaVio.Client.Network.Connection connection)
		{
			if(connection == null) throw new ArgumentNullException("connection");
			if(header == null) throw new ArgumentNullException("header");

			bool ret = false;
			Stream receiveStream = null;

			try
			{
				HttpWebRequest request = connection.Bind2Get(ValsaVio.Client.Network.Network.HostUri + ADMANIFEST_URL, "text/xml", this, true);
				ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(request != null, "Unable to bind connection. Connection possibly in use.");

				if(request != null)
					request.Headers.Add(header);

                if (request != null && _distributor_header != null)
                    request.Headers.Add(_distributor_header);

				ValsaVio.Diagnostics.LOG.DEBUG("[AdSyncManager]: Downloading Manifest for: " + header);
				connection.Request.Timeout = ADSERVICE_TIMEOUT_MS;

				string responseHeader;
				receiveStream = connection.SendReceive(-1, out responseHeader);
				ValsaVio.Diagnostics.LOG.DEBUG(String.Format("[AdSyncManager]: Download Manifest for: {0} succeeded.", header));

				ret = _new_adstore.LoadAdManifest(receiveStream);
				if( ret )
					ValsaVio.Diagnostics.LOG.DEBUG(String.Format("[AdSyncManager] Successfully Loaded Ad Manifest into store for: {0}", header));
				else
					ValsaVio.Diagnostics.LOG.DEBUG(String.Format("[AdSyncManager] Failed to Load Ad Manifest into store for: {0}", header));
			}
			catch(Exception)
			{
				ValsaVio.Diagnostics.LOG.DEBUG(String.Format("[AdService] Failed to download Ad Manifest for: {0}", header));
				throw;
			}
			finally
			{
				if(receiveStream != null)
					receiveStream.Close();

				connection.Release();
			}

			return ret;
		}

		/// <summary>
		/// Swaps the staging store in as the global one and deletes the store it replaced. On any
		/// exception it logs and returns false. The log call has its own try because oldAdStore is
		/// still null when the swap itself throws. Unused images are removed whether or not the
		/// swap succeeded.
		/// </summary>
		private bool mergeTempToLive()
		{
			bool merged = false;

			AdStore oldAdStore = null;

			try
			{
				oldAdStore = GlobalAdStore.replaceOldStoreWithNewStore(_new_adstore);
                oldAdStore.Delete();
				oldAdStore = null;
                _new_adstore = null;
				merged = true;
			}
			catch (System.Exception ex)
			{
                try
                {
                    ValsaVio.Diagnostics.LOG.WARN(ex, string.Format("[AdSyncManager: Failed to switch stores: [old|new] : [{0}|{1}]",
                        oldAdStore.get_StorageFile(), _new_adstore.get_StorageFile()));
                }
                catch
                {
                }
			}

			//Remove unused files from the ad store image directory
			removeUnusedFilesFromStore();

			return merged;
		}

		/// <summary>
		/// Puts the image path of every tile ad and house ad in the current global store into a
		/// Hashtable used as a set. It then deletes each file in the image directory whose exact
		/// path string is not in that set. A file that fails with IOException is logged and left in
		/// place; other exceptions propagate.
		/// </summary>
		private static void removeUnusedFilesFromStore()
		{
			ValsaVio.Diagnostics.LOG.DEBUG("[AdSyncManager] Removing extra image files.");

            Hashtable keep_files_set = new Hashtable();
            AdsTileNode[] tiles = GlobalAdStore.SingletonAdStore.getTiles();
            foreach (AdsTileNode tile in tiles)
            {
                AdsAdNode[] tads = tile.getAds();
                foreach (AdsAdNode ad in tads)
                {
                    string file_name_to_keep = ad.get_BitmapImagePath();
                    ValsaVio.Diagnostics.LOG.DEBUG(string.Format("[DEBUG] Adding [tile:ad:file] to keep list [{0}:{1}:{2}", tile.get_Name(), ad.get_Name(), file_name_to_keep));
                    if (!keep_files_set.ContainsKey(file_name_to_keep))
                        keep_files_set.Add(file_name_to_keep, null);
                }
            }

            AdsAdNode[] house_ads = GlobalAdStore.SingletonAdStore.getHouseAds();
            foreach (AdsAdNode house_ad in house_ads)
            {
                string file_name_to_keep = house_ad.get_BitmapImagePath();
                ValsaVio.Diagnostics.LOG.DEBUG(string.Format("[DEBUG] Adding [HOUSE :ad:file] to keep list [HOUSE :{0}:{1}", house_ad.get_Name(), file_name_to_keep));
                if (!keep_files_set.ContainsKey(file_name_to_keep))
                    keep_files_set.Add(file_name_to_keep, null);
            }

            ValsaVio.Diagnostics.LOG.DEBUG("[DEBUG] [STORE IMAGE FILE SET]");
            if (keep_files_set.Keys != null)
            {
                foreach (string file_name in keep_files_set.Keys)
                {
                    ValsaVio.Diagnostics.LOG.DEBUG("[DEBUG] [SET] " + file_name);
                }
            }

            string[] current_files = System.IO.Directory.GetFiles(GlobalAdStore.SingletonAdStore._file_system_ad_image_directory);
            foreach (string current_file in current_files)
            {
                if (!keep_files_set.ContainsKey(current_file))
                {
                    ValsaVio.Diagnostics.LOG.DEBUG("[AdSyncManager] Deleting unused image file: " + current_file);
                    try
                    {
                        File.Delete(current_file);
                    }
                    catch (System.IO.IOException)
                    {
                        ValsaVio.Diagnostics.LOG.DEBUG("[AdSyncManager] Failed to delete an image file: " + current_file);
                    }
                }
            }

			ValsaVio.Diagnostics.LOG.DEBUG("[AdSyncManager] Finished extra image files.");
		}
	}
}
