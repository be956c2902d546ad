/*
 * Loads ads into a tile's node and rotates them on a timer through the UI process queue. The
 * private constructor points an AdService at the host's "/AdManifest" URI, initializes the shared
 * AdManager with SimpleAdLogic and starts the service, and sets isInitialized only if all of that
 * succeeds. LoadAd cancels any pending rotation, stops the old impression, fetches the ad for the
 * tile's name, applies it with sourceAd and schedules a rotation whose callback, _RotateAd, either
 * reschedules or reloads. _qEntry holds the pending rotation entry, and a failed fetch or apply
 * falls back to the global store's default ad.
 */
using System;
using System.Drawing;

using System.Windows.Forms;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using ValsaVio.Diagnostics;
using ValsaVio.Common;
using ValsaVio.Client.Network;
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Client.AdServer;
using ValsaVio.Measurement;
using static ValsaVio.Measurement.Metrics;

namespace ValsaVio.Client
{
	public class AdDisplay : IAdDisplay
	{

        private IAdNode _ad = null;
        /// <summary>
        /// Impression metric for the ad shown on a split tile; sourceAd creates and starts it, and
        /// UnloadAd stops and clears it.
        /// </summary>
        private AdImpression _mmaAdMetric;
        private readonly AdService ad_service;
        private readonly AdManager ad_manager;
        /// <summary>
        /// Rotation period handed to the queue: enqueue_ad_rotation passes it multiplied by 10
        /// (300) and also as it is (30).
        /// </summary>
        private readonly int AD_REFRESH_PERIOD = 30;
		
		private static AdDisplay singleton_ad_display;
        /// <summary>
        /// Stays false if any setup step in the constructor throws; LoadAd and UnloadAd then try to
        /// build a replacement instance.
        /// </summary>
        private readonly bool isInitialized = false;

        /// <summary>
        /// Prefix that sourceAd strips from an ad's name when it derives the id.
        /// </summary>
        private const string CCID_PREFIX = "CCID_";

        /// <summary>
        /// Serialized handle of the pending rotation item in the UI process queue, or null when
        /// none is pending. It is kept so the item can be dequeued before it is replaced or when
        /// the ad is unloaded.
        /// </summary>
        private IStorageProvider _qEntry;

        //--------------------
        // Static Constructor

        static AdDisplay() { singleton_ad_display = new AdDisplay(); }
        public static IAdDisplay Singleton
        {
            // Recreates the instance on demand if the field has been set to null.
            get { if (singleton_ad_display == null) singleton_ad_display = new AdDisplay(); return singleton_ad_display; }
        }

        //--------------------
        // Constructor

        private AdDisplay()
        {
            try
            {
                string baseUri = Network.Network.HostUri + "/AdManifest";
                ad_service = new AdService(baseUri);
                

                ad_manager = AdManager.SingletonAdManager;
                ad_manager.Init(new SimpleAdLogic());
                ad_service.StartService();
                // Set last, so a throw in any earlier step leaves it false.
                isInitialized = true;
            }
            catch (Exception e)
            {
                try { LOG.FAIL(e, "Failed to instantiate the AdDisplay singleton"); }
                catch (Exception) { /* Don't freak out if we can't log */ }
                singleton_ad_display = null;
            }
        }

        public void EnableFastMode(bool on)
        {
                ad_service.EnableFastMode(on);
        }
        
        /// <summary>
        /// Node passed to the last LoadAd; sourceAd writes the ad's fields into it and _RotateAd
        /// reloads into it.
        /// </summary>
        private FullNode _fn;
        
		internal void _RotateAd(IStorageProvider qEntry)
		{
			// Saved first so enqueue_ad_rotation or UnloadAd can dequeue this same entry before
			// a new one is scheduled.
			_qEntry = qEntry;
			
			// While the ad node has focus, the ad stays in place and only the next rotation is
			// scheduled. Otherwise the ad is unloaded and a fresh one is loaded into the same
			// node.
			if (_fn.MMANode.hasFocus)
					enqueue_ad_rotation ();
			else
			{		UnloadAd();
					if (_fn != null) LoadAd(ref _fn);				
			}		
		}
						
		public void LoadAd(ref FullNode fn)
		{
            _fn = fn;
            try
            {
            	// Cancels a rotation scheduled by an earlier load, so that timer does not also
            	// fire on top of this one.
            	if (_qEntry != null)
	            			ThreadManager.UIProcessQueue.DequeueItem (_qEntry);
            	_qEntry = null;
            			
                // If this instance failed to initialize, a new one is built and its service
                // started. If that one did initialize, the load is handed to it and this call
                // ends; otherwise loading carries on here.
                if (!isInitialized)
                {
                    singleton_ad_display = new AdDisplay();
                    if (singleton_ad_display == null) return;
                    if (!singleton_ad_display.ad_service.IsRunning)
                        singleton_ad_display.ad_service.StartService();
                    if (singleton_ad_display.isInitialized && singleton_ad_display != this)
                    {
                        singleton_ad_display.LoadAd(ref fn);
                        return;
                    }
                }

                try
                {
                	// Stops the previous ad's impression metric before the new ad starts its own.
                	UnloadAd();

                    _ad = ad_manager.GetAdForTile(_fn.FullCanvas.tile.Name);
                    sourceAd(_ad);
                    // Each successful load schedules the next rotation.
                    enqueue_ad_rotation();
                
                }
                catch (Exception)
                {
                	// Fall back to the default ad
					sourceAd(GlobalAdStore.SingletonAdStore.getDefaultAd());
                }
			}
            catch (Exception e)
            {
                try { LOG.FAIL(e, "AdDisplay failed to load an ad."); }
                catch (Exception) { /* Don't freak out if we can't log */ }
            }
        }
        
		/// <summary>
		/// Replaces any pending rotation with a new delayed item keyed by this instance's hash
		/// code, which calls _RotateAd with the timing arguments 300 (period × 10) and 30.
		/// </summary>
		private void enqueue_ad_rotation()
		{
			if (_qEntry != null)
            			ThreadManager.UIProcessQueue.DequeueItem (_qEntry);

            ZZQueue.IZZQItem zzqi = ThreadManager.UIProcessQueue.EnqueueDelayedItem
											(this.GetHashCode().ToString(),
												new StorageNodeEventHandler(_RotateAd),
												(long)(AD_REFRESH_PERIOD * 10),
												(long)AD_REFRESH_PERIOD);    
     			
     			// The serialized entry is what later calls hand to DequeueItem.
     			_qEntry = zzqi.SerializeIntoStoreNode (ThreadManager.UIProcessQueue);
		}
		
        /// <summary>
        /// Every tile type gets the ad's click tracking URL, but only split tiles get the bitmap,
        /// id, click action and an impression metric.
        /// </summary>
        private void sourceAd(IAdNode ad)
        {
            LOG.DEBUG(String.Format("[AdDisplay] Sourcing ad : [ Tileid = {0}, Ad Name = {1}, Ad Image Path = {2} ]", _fn.Tile.id, ad.Name, ad.BitmapImagePath));

            if (ad == null) throw new ArgumentNullException("ad");

            _fn.Tile.set_clickTrackingUrl(ad.ClickTrackingUrl);


            if (_fn.Tile.type == TileType.split)
            {
                string adLocation = "split";
                _fn.MMABitmap = ad.Bitmap;
                
                string id = ad.Name;
                // The "CCID_" prefix is stripped when something follows it, then the id is cut at
                // the first underscore unless it ends in "_ad". For example, "CCID_1234_banner"
                // becomes "1234_banner" and then "1234". "CCID_promo_ad" becomes "promo_ad" and is
                // kept. "CCID_" alone keeps its prefix and becomes "CCID".
                if (id.StartsWith(CCID_PREFIX) && id.Length > CCID_PREFIX.Length)
                    id = id.Substring(CCID_PREFIX.Length);
                if (id.IndexOf("_") > -1 && !id.EndsWith("_ad"))
                    id = id.Substring(0, id.IndexOf("_"));

                _fn.MMAId = id;
                _fn.MMAAction = ad.ClickAction;
                _fn.MMAURL = ad.ClickActionParam;

                // The impression carries the tile's id and instance, the derived id, the location
                // "split" and the ad's tracking URL.
                _mmaAdMetric = new AdImpression(_fn.Tile.id, _fn.Tile.Instance, _fn.MMAId, adLocation, ad.TrackingUrl);
                _mmaAdMetric.Start();
            }
        }

        /// <summary>
        /// Cancels the pending rotation, stops and drops the impression metric and forgets the ad;
        /// the node's bitmap and click fields are left as they are. Errors are logged, not thrown.
        /// </summary>
        public void UnloadAd()
        {
            try
            {
            	if (_qEntry != null)
	            			ThreadManager.UIProcessQueue.DequeueItem (_qEntry);
            	_qEntry = null;
	            			
                // As in LoadAd, an uninitialized instance tries to build a replacement, but here
                // it still carries on with its own cleanup.
                if (!isInitialized)
                {
                    singleton_ad_display = new AdDisplay();
                    if (singleton_ad_display == null) return;
                }

                if (_mmaAdMetric != null)
                {
                    _mmaAdMetric.Stop();
                    _mmaAdMetric = null;
                }

                _ad = null;
            }
            catch (Exception e)
            {
                try { LOG.FAIL(e, "AdDisplay failed to unload an ad."); }
                catch (Exception) { /* Don't freak out if we can't log */ }
            }
        }
    }
}
