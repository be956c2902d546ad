/*
 * Keeps the client's ad data in a storage subtree and wraps it in typed accessors. GlobalAdStore
 * lazily builds one shared AdStore, picking its file from the "/currentAdStore" key, and swaps in
 * a replacement store after a sync, recording the new file name and raising OnAdSyncComplete.
 * AdStore loads a server manifest into its root node, checks the version, and hands out AdsAdNode
 * and AdsTileNode wrappers that hold only a path string. Each wrapper re-resolves its storage node
 * on every access through AdStore.FindKey. AdsAdNode reads and writes per-ad values, creating
 * missing ones, and attaches downloaded or cached images as bitmaps.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using ValsaVio;
using ValsaVio.Diagnostics;
using ValsaVio.Client;
using ValsaVio.Client.Network;
using System.Xml.XPath;

namespace ValsaVio.Client.AdServer {
	/// <summary>
	/// Static holder for the process-wide AdStore; the private constructor and the static `me`
	/// instance are its only construction path.
	/// </summary>
	public class GlobalAdStore {
		static GlobalAdStore() {
			me = new GlobalAdStore();
		}
		private GlobalAdStore() {
		}

		private static readonly GlobalAdStore me;
		private static AdStore _adstore;


		// returns the one AdStore we need
		// if it doesn't exist then we have to create it
		public static AdStore SingletonAdStore { get {
			// Built on first access only, and later replaced only through
			// replaceOldStoreWithNewStore.
			if (_adstore == null) {
				string file, node;
				file = "ads_0.xml";
				node = "ads_0";

				// now lets figure out what the right file to use it

				if (ClientStore._Root.FindKey("/currentAdStore") != null) {
					// A stored name such as "ads_1.xml" gives file "ads_1.xml" and node "ads_1"
					// once ".xml" is stripped.
					file = (ClientStore._Root.FindKey("/currentAdStore").Value as string);

					if (file != null) {
						node = file.Replace(".xml", "");
					}
				}
				else {
					// With no key yet, the default "ads_0.xml" is written so that later startups
					// and swaps read the same key.
					IStorageProvider cur_ad_store_node = ClientStore._Root.OpenKey("/currentAdStore");
					cur_ad_store_node.Type = "string";
					cur_ad_store_node.Value = file;
				}

				LOG.DEBUG(String.Format("[AdStore] Initializing the AdStore with [file:node] : [{0}:{1}]", file, node));

				_adstore = new AdStore(node, file, ClientStore.RootStorePath, "ads\\images", ClientStore.Store);
			}
			return _adstore;
		} }

		// Change the old AdStore to the new adstore.
		public static AdStore replaceOldStoreWithNewStore(AdStore newStore) {
			// Requires the singleton to exist already, because the log line reads the current
			// store's file name.
			LOG.DEBUG(String.Format("[AdStore] replacing old store [{0}] with [{1}]", _adstore.get_StorageFile(), newStore.get_StorageFile()));

			AdStore oldStore = _adstore;
			_adstore = newStore;
			// Persisting the new file name means the next SingletonAdStore build after a restart
			// loads the replacement store, not the old one.
			IStorageProvider cur_ad_store_node = ClientStore._Root.OpenKey("/currentAdStore");
			cur_ad_store_node.Type = "string";
			cur_ad_store_node.Value = _adstore.get_StorageFile();

			// Subscribers are told only after the swap and the key update, so handlers that read
			// SingletonAdStore see the new store.
			if(OnAdSyncComplete != null) OnAdSyncComplete();

			// The previous store is returned untouched; its data and images stay in place until
			// the caller deletes it.
			return oldStore;
		}

		public delegate void AdSyncComplete();

		public static event AdSyncComplete OnAdSyncComplete;
	}

	/// <summary>
	/// One ad manifest stored under a named node of a Storage tree, plus the file-system folders
	/// where its images live.
	/// </summary>
	public class AdStore {
		public readonly string _file_system_ad_image_directory;
		public readonly string _file_system_store_root;

		private IStorageProvider _adroot;
		private Storage _store;
		private string _store_file_name;
		private RealAdNode _default_ad_node;

		/// <summary>
		/// Pending image work for this store; Clear resets it together with the storage subtree.
		/// </summary>
		public ImageQueue _imageQueue = new ImageQueue();

		public AdStore(
			string ad_root_node,
			string store_file_name,
			string fs_store_root_dir,
			string fs_images_dir,
			Storage store) {
			if(ad_root_node == null) throw new ArgumentNullException("ad_root_node");
			if(store_file_name == null) throw new ArgumentNullException("store_file_name");
			if(fs_store_root_dir == null) throw new ArgumentNullException("fs_store_root_dir");
			if(fs_images_dir == null) throw new ArgumentNullException("fs_images_dir");
			if(store == null) throw new ArgumentNullException("store");

			_store = store;

			// OpenKey on the shared store opens or creates the root node for this store's ads,
			// e.g. "ads_0".
			_adroot = _store._Root.OpenKey(ad_root_node);
			_adroot.Type = "storagenode";

			// The storage hint ties this subtree to the given file name, so each store keeps its
			// ads in its own file.
			Storage._SetStorageHint(_adroot, store_file_name);
			_store_file_name = store_file_name;

			if(_adroot == null) throw new AdServerException("Ad Store root is null");

			_file_system_store_root = fs_store_root_dir;
			// Image folder is the store root combined with the relative images directory, for
			// example root plus "ads\images".
			_file_system_ad_image_directory = System.IO.Path.Combine(_file_system_store_root, fs_images_dir);
		}


		public void Delete() {
			LOG.DEBUG(String.Format("[AdStore] Deleting AdStore: [{0}]", _store_file_name));

			string path = System.IO.Path.Combine(_file_system_store_root, _store_file_name);

			try {
				// Deleting consists of clearing the image queue and storage subtree; failures are
				// logged and swallowed, so callers never see an exception.
				Clear();
			}
			catch(Exception ex) {
				LOG.WARN(ex, "[AdStore] Unknown exception in AdStore.Delete.");
			}
		}

		public string getZZID() {
			return _store.Zzid;
		}

		public void Save() {
			try {
				// Flushes only this store's subtree; a failure is logged as FAIL and not rethrown.
				_store.LocalFlush(_adroot);
			}
			catch(Exception ex) {
				LOG.FAIL(ex, "[AdStore] Failed to perform a localflush");
			}
		}

		public string get_ImagesDirectory() {
			return _file_system_ad_image_directory;
		}

		/// <summary>
		/// Returns true only when the XML was read into the root and a "version" child equals
		/// "0.1"; a null stream returns false at once.
		/// </summary>
		public bool LoadAdManifest(Stream xml) {
			if(xml == null) return false;

			XmlStorageNodeReader xmlr = null;

			try {
				xmlr = new XmlStorageNodeReader(xml, _store, (StorageNodeSerializationSettings)(1 + 2 + 4 + 16 + 32 + 64));
				// Manifest contents are merged into the existing root node rather than a fresh
				// one.
				xmlr.ReadNode(_adroot);
			}
			catch(XmlException ex) {
				LOG.WARN(ex, "[AdStore] Failed to Parse Ad Manifest xml from /GetAds. Clearing the ads store.");
				return false;
			}
			catch(Exception ex) {
				LOG.WARN(ex, "[AdStore] Failed to serialize the manifest to the store. Clearing the ads store.");
				return false;
			}
			finally {
				// The reader is closed on every path, including both failure returns.
				if (xmlr != null) xmlr.Close();
			}

			IStorageProvider server_version_node = null;
			server_version_node = FindKey("version");

			if (server_version_node == null) {
				LOG.DEBUG("[AdStore] Server version value is null. Rejecting manifest and clearing ad store.");
				// A manifest without a version, or with any other version, is thrown away by
				// clearing the whole store.
				Clear();
				return false;
			}
			string server_version = (string)server_version_node.Value;

			if (!server_version.Equals("0.1")) {
				LOG.DEBUG(String.Format("[AdStore] Server version is not correct. Expected {0}, but found {1}. Rejecting manifest and clearing ad store.", "0.1", server_version));
				Clear();
				return false;
			}

			return true;
		}

		public AdsAdNode[] getHouseAds() {
			// Array form of the house ads; the list method returns an empty list, never null, when
			// none exist.
			ArrayList arr = getHouseAdsAsArrayList();

			if (arr == null) return null;
			
			return (AdsAdNode[])arr.ToArray(typeof(AdsAdNode));
		}

		public ArrayList getHouseAdsAsArrayList() {
			string node;
			node = "house/ads";

			ArrayList ar;
			ar = new ArrayList();

			// House ads sit under "house/ads"; each child key becomes a wrapper addressed
			// "house/ads/<key>".
			IStorageProvider houseads = _adroot.FindKey(node);
			if (houseads == null) return ar;

			string[] houseads_keys = houseads.GetSubItemKeys();
			foreach (string houseads_key in houseads_keys)
				ar.Add(new AdsAdNode(node + "/" + houseads_key, this));

			return ar;
		}

		public AdsAdNode[] getTileAds(string TileName) {
			ArrayList arr = getTileAdsAsArrayList(TileName);

			if (arr == null) return null;

			return (AdsAdNode[])arr.ToArray(typeof(AdsAdNode));
		}

		/// <summary>
		/// Tile ads live under "tiles/&lt;TileName&gt;/ads"; an unknown tile yields an empty list.
		/// </summary>
		public ArrayList getTileAdsAsArrayList(string TileName) {
			ArrayList ar;
			ar = new ArrayList();

			StringBuilder node;
			node = new StringBuilder();

			node.Append("tiles");
			node.Append('/');
			node.Append(TileName);
			node.Append('/');
			node.Append("ads");

			IStorageProvider tileads = _adroot.FindKey(node.ToString());
			if (tileads == null) return ar;

			string tileads_path = node.ToString();
			string[] tileads_keys = tileads.GetSubItemKeys();
			foreach (string tileads_key in tileads_keys)
				ar.Add(new AdsAdNode(tileads_path + "/" + tileads_key, this));

			return ar;
		}

		public AdsTileNode[] getTiles() {
			ArrayList arr = getTilesAsArrayList();

			if (arr == null) return null;

			return (AdsTileNode[])arr.ToArray(typeof(AdsTileNode));
		}

		public ArrayList getTilesAsArrayList() {
			// Every direct child of "tiles" becomes an AdsTileNode addressed by the child's full
			// storage address.
			ArrayList providers = _adroot.GetItems("tiles/*");
			ArrayList ads_nodes = new ArrayList(providers.Count);

			foreach (IStorageProvider provider in providers)
				ads_nodes.Add(new AdsTileNode(provider.Address, this));

			return ads_nodes;
		}

		public void Clear() {
			try {
				// The image queue is reset before the subtree is deleted; any exception from
				// either is logged only.
				_imageQueue.Reset();
				_adroot.Delete();
			}
			catch(Exception ex) {
				LOG.WARN(ex, "[AdStore] Failed to clear the store");
			}
		}

		/// <summary>
		/// Returns null when no inventory entry of that name exists.
		/// </summary>
		public AdsAdNode FindAd(string AdName) {
			// the Ad is located at ad_inventory/ads/name
			IStorageProvider ad = _adroot.FindKey("ad_inventory/ads/" + AdName);

			if (ad == null) return null;
			return new AdsAdNode(ad.Address, this);
		}

		/// <summary>
		/// Accepts both paths relative to the ad root and full addresses beginning with "/ads".
		/// </summary>
		internal IStorageProvider FindKey(string key) {
			if (key.StartsWith("/ads")) {
				// For "/ads_0/house/ads/x" the second slash is at index 6, so the key becomes
				// "house/ads/x"; with no second slash IndexOf gives -1, n becomes 0 and the key is
				// kept as is.
				int n = key.IndexOf("/", 1);
				++n;
				key = key.Substring(n);
			}
			return _adroot.FindKey(key);
		}

		/// <summary>
		/// Built once per AdStore and cached; later calls return the same node.
		/// </summary>
		public RealAdNode getDefaultAd() {
			if (_default_ad_node == null) {
				// The image path comes from the singleton store's root, not from this instance's
				// root.
				string storeRoot = GlobalAdStore.SingletonAdStore._file_system_store_root;
				string image_path = System.IO.Path.Combine(storeRoot, "ads/defaultad.png");

				string default_url = "http://www.adserver.example";

				_default_ad_node = new RealAdNode(
					"default_ad",
					999999,
					0,
					DateTime.MaxValue,
					image_path,
					default_url,
					100,
					default_url + "/ad?tracking=defaultad",
					ActionTypes.BROWSER,
					default_url,
					default_url + "/ad?clicktracking=defaultad");
			}

			return _default_ad_node;
		}


		public string get_StorageFile() {
			return _store_file_name;
		}

		public IStorageProvider OpenKey(string key) {
			return _adroot.OpenKey(key);
		}
	}


	/// <summary>
	/// Base wrapper that stores only a path and its owning store, looking up the storage node
	/// afresh on each call, so a deleted node simply resolves to null.
	/// </summary>
	public class AdsStoreNode : IAdsStoreNode {
		public AdsStoreNode(string thisNode, AdStore parent_store) {
			if(thisNode == null) throw new ArgumentNullException("thisNode");
			// An empty path is rejected along with null.
			if(thisNode.Length <= 0) throw new ArgumentException("thisNode");
			if(parent_store == null) throw new ArgumentNullException("parent_store");

			_me = thisNode;
			_parent_store = parent_store;
		}

		public string toString() {
			return _me;
		}

		virtual protected IStorageProvider get_thisNode() {
			return _parent_store.FindKey(_me);
		}

		public string get_Name() {
			IStorageProvider node = get_thisNode();

			// Null when the node no longer exists or has no name.
			if (node != null && node.Name != null) {
				return node.Name;
			}

			return null;
		}

		virtual public void Delete() {
			IStorageProvider thisIsMe = get_thisNode();
			if(thisIsMe != null)
				thisIsMe.Delete();
		}

		protected readonly AdStore _parent_store;
		protected readonly string _me;
	}



	/// <summary>
	/// Typed view of one ad; most values are kept as child keys of the ad's inventory node.
	/// </summary>
	public class AdsAdNode : AdsStoreNode, IAdNode, IComparable, IAdsStoreNode {
		/// <summary>
		/// Width and height for the fallback image built in set_Bitmap.
		/// </summary>
		private readonly int MMA_HEIGHT = 34;
		private readonly int MMA_WIDTH = 215;

		public AdsAdNode(string address, AdStore store)
			: base(address, store) {
		}

		/// <summary>
		/// Orders ads ascending by current impressions; any non-AdsAdNode argument throws
		/// ArgumentException.
		/// </summary>
		class CurrentImpressionsCompare : IComparer {
			public int Compare(object left, object right) {
				if(!(left is AdsAdNode)) throw new ArgumentException("Argument is not an AdsAdNode");
				if(!(right is AdsAdNode)) throw new ArgumentException("Argument is not an AdsAdNode");

				AdsAdNode l = (AdsAdNode)left;
				AdsAdNode r = (AdsAdNode)right;

				return l.get_CurrentImpressions().CompareTo(r.get_CurrentImpressions());
			}
		}; 

		/// <summary>
		/// Created lazily by get_CurrentImpressionsComparer and shared by all callers.
		/// </summary>
		private static CurrentImpressionsCompare cur_imp_comparer = null;

		int IComparable.CompareTo(object right) {
			if (!(right is AdsAdNode)) throw new ArgumentException("Argument is not an AdsAdNode", "right");
			AdsAdNode rt = (AdsAdNode)right;

			return CompareTo(rt);
		}

		/// <summary>
		/// Result of ProcessUrlToImage: downloaded, download failed, already on disk, or no file
		/// name in the source URL.
		/// </summary>
		public enum ProcessImageState {
			IMAGE_DOWNLOAD_OK = 0,
			IMAGE_DOWNLOAD_FAILED,
			IMAGE_EXISTS_LOCALLY_NODOWNLOAD_NECESSARY,
			URL_ERROR_NO_FILENAME,
		};

		/// <summary>
		/// Uses a local copy of the image when the file already exists; otherwise asks the host to
		/// download it, then attaches the bitmap to this ad.
		/// </summary>
		public ProcessImageState ProcessUrlToImage(string imageUrl, Connection connection, string tileid) {
			if(this.get_ImageSourceUrl() == null) throw new AdServerException("Attempting to process an Ad where this.Url == null");

			string filename;
			// The local file name is derived from the ad's own image source URL, not from the
			// imageUrl argument.
			filename = ImageQueue.GetFileNameFromUrl(get_ImageSourceUrl());
			if(filename == null) return ProcessImageState.URL_ERROR_NO_FILENAME;

			string new_filename = filename;
			string imagepath = System.IO.Path.Combine(_parent_store.get_ImagesDirectory(), new_filename);

			if (File.Exists(imagepath)) {
				// get the file from disk
				set_Bitmap(imagepath);

				return ProcessImageState.IMAGE_EXISTS_LOCALLY_NODOWNLOAD_NECESSARY;
			}

			string url_encoded_source_path = (get_ImageSourceUrl() == null) ? String.Empty : Network.Network.UrlEncode(get_ImageSourceUrl());
			string ad_name = get_Name();

			// An ad named "ad_123_x" splits into three parts and gives cid "123"; any other shape
			// sends the whole name.
			string[] names = ad_name.Split('_');
			string cid;
			if (names.Length != 3) cid = get_Name();
			else cid = names[1];
			
			// Request is HostUri + imageUrl with the encoded source URL, tile id and cid as query
			// parameters.
			string transactionUri =
				Network.Network.HostUri + imageUrl + 
				"?IMAGEURL=" + url_encoded_source_path + 
				"&TILEID=" + tileid +
				"&CCID=" + cid;

			string result = ImageQueue.DownloadImageFromServer(this, transactionUri, filename, connection);
			if (result == null) {
				return ProcessImageState.IMAGE_DOWNLOAD_FAILED;
			}

			// The bitmap is set only after a non-null download result, from the same path that was
			// checked on disk.
			set_Bitmap(imagepath);
			return ProcessImageState.IMAGE_DOWNLOAD_OK;
		}

		/// <summary>
		/// Paths holding "defaultad" are looked up directly; any other path, such as
		/// "house/ads/foo", is resolved by its last segment to "ad_inventory/ads/foo", so house and
		/// tile entries share inventory data.
		/// </summary>
		override protected IStorageProvider get_thisNode() {
			if (_me.IndexOf("defaultad") > -1) {
				return _parent_store.FindKey(_me);
			}

			string[] tokens = _me.Split('/');

			string node;
			if (tokens.Length > 1) node = tokens[tokens.Length - 1];
			else node = _me;

			string find_key_path = string.Format("ad_inventory/ads/{0}", node);

			IStorageProvider x = _parent_store.FindKey(find_key_path);
			return x;
		}

		/// <summary>
		/// Looks up the stored path itself (not the inventory entry) up to three times, deleting
		/// whatever each lookup finds.
		/// </summary>
		void IAdsStoreNode.Delete() {
			for (int i = 0; i < 3; i++) {
				IStorageProvider x = _parent_store.FindKey(_me);
				if (x != null) x.Delete();
			}
		}


		string IAdNode.Name { get { return get_Name(); } }
		int IAdNode.MaxImpressions { get { return get_MaxImpressions(); } }
		int IAdNode.CurrentImpressions { get { return get_CurrentImpressions(); } set { set_CurrentImpressions(value); } }
		DateTime IAdNode.ExpirationDate { get { return get_ExpirationDate(); } }
		ZZBitmap IAdNode.Bitmap { get { return get_Bitmap(); } }
		string IAdNode.BitmapImagePath { get { return get_BitmapImagePath(); } }
		string IAdNode.ImageSourceUrl { get { return get_ImageSourceUrl(); } }
		int IAdNode.Weight { get { return get_Weight(); } set { set_Weight(value); } }
		string IAdNode.TrackingUrl { get { return get_TrackingUrl(); } }
		string IAdNode.ClickAction { get { return get_ClickAction(); } }
		string IAdNode.ClickActionParam { get { return get_ClickActionParam(); } set { set_ClickActionParam(value); } }
		string IAdNode.ClickTrackingUrl { get { return get_ClickTrackingUrl(); } }

		/// <summary>
		/// Lazily creates the shared comparer on first request.
		/// </summary>
		public static IComparer get_CurrentImpressionsComparer() {
			if (cur_imp_comparer == null)
				cur_imp_comparer = new AdsAdNode.CurrentImpressionsCompare();
			return cur_imp_comparer;
		}

		public int get_MaxImpressions() {
			return getNodeValueAsInt(AdManifestXML.MAXIMUM_IMPRESSIONS);
		}

		public int get_CurrentImpressions() {
			return getNodeValueAsInt(AdManifestXML.CURRENT_IMPRESSIONS);
		}

		public void set_CurrentImpressions(int value) {
			setNodeValueAsInt(value, AdManifestXML.CURRENT_IMPRESSIONS);
		}

		public void increment_CurrentImpressions() {
			// Read-then-write: the incremented count is stored back as an int child.
			setNodeValueAsInt(get_CurrentImpressions() + 1, AdManifestXML.CURRENT_IMPRESSIONS);
		}

		/// <summary>
		/// Unlike the other getters, a missing node or missing expiration value throws
		/// AdServerException instead of returning a default.
		/// </summary>
		public DateTime get_ExpirationDate() {
			IStorageProvider node = get_thisNode();
			if (node == null) throw new AdServerException("Node is null");
			IStorageProvider exp_node = node.FindKey(AdManifestXML.EXPIRATION_DATE);
			if (exp_node == null) throw new AdServerException("ExpirationDate not set");

			return (DateTime)exp_node.Value;
		}

		public ZZBitmap get_Bitmap() {
			IStorageProvider node = get_thisNode();
			if (node == null) return null;

			IStorageProvider bitmap_node = node.FindKey(AdManifestXML.IMAGE_BITMAP);
			if (bitmap_node == null) return null;
			ZZBitmap bitmap = bitmap_node.Value as ZZBitmap;

			// Hands back bitmap.Copy() rather than the stored object.
			if (bitmap != null) return bitmap.Copy();
			
			return null;
		}

		/// <summary>
		/// Yields the path text from the stored bitmap's ToString, or an empty string when the
		/// node, bitmap or path is missing.
		/// </summary>
		public string get_BitmapImagePath() {
			IStorageProvider node = get_thisNode();
			if (node == null) return string.Empty;

			IStorageProvider bitmap_node = node.FindKey(AdManifestXML.IMAGE_BITMAP);
			if (bitmap_node == null) return string.Empty;

			ZZBitmap bitmap = bitmap_node.Value as ZZBitmap;
			if (bitmap != null) {
				string path_to_image = (((ZZBitmap)bitmap_node.Value).ToString());
				if (path_to_image != null) return path_to_image;

				return string.Empty;
			}

			return string.Empty;
		}

		/// <summary>
		/// Stores a bitmap for the given file with a fallback image built from "ads/defaultad.png"
		/// at 215 by 34.
		/// </summary>
		public void set_Bitmap(string image_path) {
			if (image_path == null) throw new ArgumentNullException();
			if (image_path.Length <= 0) throw new ArgumentException("Invalid path for Image");

			IStorageProvider node = get_thisNode();
			if (node == null) return;

			// OpenKey creates the bitmap child if absent; its type is set before the value is
			// assigned.
			IStorageProvider bitmap_node = node.OpenKey(AdManifestXML.IMAGE_BITMAP);
			if (bitmap_node == null) return;
			bitmap_node.Type = AdManifestXML.IMAGE_BITMAP_TYPE;
			
			string storeRoot = GlobalAdStore.SingletonAdStore._file_system_store_root;
			string image_path_default = System.IO.Path.Combine(storeRoot, "ads/defaultad.png");
			ZZBitmap defaultImageToUse = new ZZBitmap(image_path_default, MMA_WIDTH, MMA_HEIGHT);
			
			bitmap_node.Value = new ZZBitmap(image_path, defaultImageToUse);

			// reset the hint so that it looks to the right place
			string[] tokens = image_path.Split('\\', '/');
			// Splitting on both separators takes the file name from either style, e.g.
			// "C:\root\ads\images\a.png" gives a hint of "ads/images/a.png".
			string filename = tokens[tokens.Length - 1];

			string new_hint = "ads/images/" + filename;
			Storage._SetStorageHint(bitmap_node, new_hint);
		}

		public string get_ImageSourceUrl() {
			return getNodeValueAsString(AdManifestXML.IMAGE_URL);
		}

		public int get_Weight() {
			return getNodeValueAsInt(AdManifestXML.WEIGHT);
		}

		public void set_Weight(int value) {
			setNodeValueAsInt(value, AdManifestXML.WEIGHT);
		}

		public string get_TrackingUrl() {
			return getNodeValueAsString(AdManifestXML.TRACKINGURL);
		}

		public string get_ClickAction() {
			return getNodeValueAsString(AdManifestXML.CLICK_ACTION);
		}

		internal void set_ClickAction(string s) {
			setNodeValueAsString(s, AdManifestXML.CLICK_ACTION);
		}

		public string get_ClickActionParam() {
			return getNodeValueAsString(AdManifestXML.CLICK_PARAMETER);
		}

		public void set_ClickActionParam(string s) {
			setNodeValueAsString(s, AdManifestXML.CLICK_PARAMETER);
		}

		public string get_ClickTrackingUrl() {
			return getNodeValueAsString(AdManifestXML.CLICK_TRACKINGURL);
		}

		

		private void setNodeValueAsString(string s, string key) {
			IStorageProvider node = get_thisNode();
			// If the inventory node cannot be found, a node is opened at the stored path itself so
			// the value can still be written.
			if (node == null && _parent_store != null) node = _parent_store.OpenKey(_me);
			IStorageProvider sn = node.OpenKey(key);
			if (sn == null) return;

			sn.Type = "string";
			sn.Value = s;
		}

		private void setNodeValueAsInt(int value, string key) {
			IStorageProvider node = get_thisNode();
			if (node == null && _parent_store != null) node = _parent_store.OpenKey(_me);
			int v = value;
			IStorageProvider sn = node.OpenKey(key);
			if (sn == null) return;

			sn.Type = "int";
			sn.Value = v;
		}

		/// <summary>
		/// Missing values are created as 0; a value of another type is converted with
		/// Convert.ToInt32 and written back as an int before the read.
		/// </summary>
		private int getNodeValueAsInt(string key) {
			IStorageProvider node = get_thisNode();
			if (node == null && _parent_store != null) node = _parent_store.OpenKey(_me);
			IStorageProvider sn = node.OpenKey(key);

			if (sn == null) {
				// Set the value to 0!
				setNodeValueAsInt(0, key);
				return 0;
			}

			if (sn.Type != "int") {
				setNodeValueAsInt(System.Convert.ToInt32(sn.Value), key);
			}

			// A null stored value is replaced with 0 so the cast below has an int to unbox.
			if (sn.Value == null) {
				sn.Value = 0;
			}
			
			return (int)sn.Value;
		}

		/// <summary>
		/// Returns null when the node or key is missing or the value is not a string; nothing is
		/// created here beyond what OpenKey does.
		/// </summary>
		private string getNodeValueAsString(string key) {
			IStorageProvider node = get_thisNode();
			if (node == null) return null;
			IStorageProvider sn = node.OpenKey(key);
			if (sn == null) return null;

			return sn.Value as string;
		}

		/// <summary>
		/// Ordinal by ad name through string.CompareTo; a null argument counts as equal and returns
		/// 0.
		/// </summary>
		public int CompareTo(AdsAdNode right) {
			if(right != null) return (this.get_Name().CompareTo(right.get_Name()));
			
			return 0;
		}
	}
}
