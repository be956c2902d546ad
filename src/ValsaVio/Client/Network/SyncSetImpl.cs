/*
 * Keeps a group of URL-to-store-path sync pairs that is persisted under a set node in the client
 * store, and coordinates when they refresh and how they report. A set is built either from an
 * existing node, where LoadFromStore reads its metadata and child pair entries, or as a fresh
 * "setN" node. Pairs come in through AddPair, which registers them with the default network
 * service manager, and their entries are saved as "pairN" keys. Each pair's result is routed
 * through SyncPairCompletionProc. Once every pair is Ready, the set deserializes all of them,
 * stamps the last-synced date and queues onComplete or onError onto the UI process queue.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Runtime;
using System.Net;
using ValsaVio.Runtime.Interop;
using ValsaVio.Client;
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
	public class SyncSetImpl : SyncSet
	{
	    /// <summary>
	    /// Default shelf life in seconds: 60 * 60 * 24 = 86400, which is one day.
	    /// </summary>
	    private const int _DEFAULT_SHELF_LIFE_= 60 * 60 * 24;
	    protected const int _MIN_WAIT_S_ = 5; // number of seconds of initial wait time before synchronizing

		private long _shelfLife = 0;
		private bool _enabled = false;
		private string _syncSetNodeAddress;
		private ArrayList _syncPairs;
		private string _tileStoreAddress;
		public Package Owner;
		private string _id;
		private DateTime _timeStamp;


		/// <summary>
		/// _syncPairs and _syncSetNodeAddress must be set before LoadFromStore, because it adds
		/// pairs and reads metadata through that address. The tile store address is the set node's
		/// grandparent plus "/store".
		/// </summary>
		public SyncSetImpl(Package owner, IStorageNode storeNode)
		{
			Owner = owner;
			IStorageProvider provider = Storage.GetNonVolatileReferenceFromNode(storeNode as StorageNode);
			_syncPairs = new ArrayList();
			_syncSetNodeAddress = provider.Address;
			_tileStoreAddress = provider.Parent.Parent.Address + "/store";
			LoadFromStore(storeNode);
		}

		/// <summary>
		/// A MinValue timestamp makes the new set stale and gives its pairs the 5-second initial
		/// wait in AddPair. _enabled stays false until the enabled property is set.
		/// </summary>
		public SyncSetImpl(Package owner, string id, IStorageNode syncSets)
		{
			Owner = owner;

			// search syncSets for existing child node, creating new ones as needed
			IStorageNode syncSetNode = CreateSyncSetNode(id, syncSets);

			IStorageProvider provider = Storage.GetNonVolatileReferenceFromNode(syncSetNode as StorageNode);

			_syncPairs = new ArrayList();
			_syncSetNodeAddress = provider.Address;
			_tileStoreAddress =  provider.Parent.Parent.Address + "/store";

			_id = id;
			metadata["id"] = id;
			_shelfLife = _DEFAULT_SHELF_LIFE_;
			metadata["shelflife"] = _shelfLife;
			_timeStamp = DateTime.MinValue; // force sync on first use of node
		}

		/// <summary>
		/// Picks the first free name: if set0 and set1 exist, it creates set2. The id argument
		/// plays no part in the name.
		/// </summary>
		private IStorageNode CreateSyncSetNode(string id, IStorageNode syncSets)
		{
			int ct = 0;
			string nodeName;
			while (true)
			{
				nodeName = string.Format("set{0}", ct);
				if (syncSets.getNode(nodeName) is NullStorageNode)
				{
					IStorageNode ret = syncSets.createNode(nodeName);
					return ret;
				}
				ct++;
			}
		}

		[ScriptExport]
		public long shelfLife
		{
			get {return _shelfLife;}
			set 
			{	
				// The value is in seconds and is cast to int for each pair's interval, and Resync
				// then updates the pairs only if the set is enabled.
				_shelfLife = value;
				metadata["shelflife"] = _shelfLife;
				// The pairs that exist now take the new value as their interval.
				foreach (SyncPairImpl pair in _syncPairs)
					pair.ServiceInterval = new TimeSpan(0,0,(int)_shelfLife);
				Resync();
			}
		}

		[ScriptExport]
		public bool enabled
		{
			get {return _enabled;}
			set 
			{	
				// Only a real change acts. Enabling calls Resync to update every pair, and
				// disabling calls Disable on each pair but keeps them in the list.
				if (_enabled != value)
				{
					_enabled = value;
					if (_enabled) 
						Resync();
					else
					{
						foreach (SyncPairImpl pair in _syncPairs)
							pair.Disable();
					}
				}
			}
		}

		private void LoadFromStore(IStorageNode node)
		{
			_id = metadata["id"] as string;
            string last = metadata["last"] as string;
            // Shelf life is clamped to at least 60 seconds.
            _shelfLife = int.Parse(metadata["shelflife"] as string);
            if (_shelfLife < 60)
                _shelfLife = 60;
			if (last != null)
				_timeStamp = DateTime.Parse(last);
			else
			{
				// With no recorded sync, the timestamp is backdated so the set turns stale after
				// the current delay, and the shared delay grows by 30 for each set loaded this
				// way. Example: shelfLife 3600 and delay 120 give a timestamp 3480 s ago, which is
				// stale in 120 s; the next such set gets 150.
				_timeStamp = DateTime.Now.Subtract(new TimeSpan(0,0,(int)_shelfLife - _immediateSyncDelay));
				_immediateSyncDelay += _immediateSyncSpacing;
			}

			string[] pairNames = node.childrenKeys;
			foreach (string name in pairNames)
			{
				// Each child is opened with createNode, and a child with a missing url or
				// storePath is logged and skipped.
				IStorageNode child = node.createNode(name);
				string url = child.getNode("url").value as string;
				string path = child.getNode("storePath").value as string;
				if (url == null && path == null)
					LOG.INFO("warning: ignoring sync pair with empty url and empty storePath");
				else if (url == null)
					LOG.INFO("warning: ignoring sync pair with empty url, storePath = " + path);
				else if (path == null)
					LOG.INFO("warning: ignoring sync pair with empty storePath, url = " + url);
				else
					addSyncPair(path, url);
			}

			// This is assigned directly rather than through the property, so no Resync runs here.
			// The Resync calls made by AddPair during the loop above do nothing, because _enabled
			// was still false then.
			_enabled = true;
		}
		
		private const int _immediateSyncSpacing = 30;
		/// <summary>
		/// Static, so every set in the process shares it.
		/// </summary>
		private static int _immediateSyncDelay = 4 * _immediateSyncSpacing;

		private SyncPairImpl AddPair(string url, IStorageNode node)
		{
			StorageProviderReference provider = Storage.GetNonVolatileReferenceFromNode(node as StorageNode);
			// A pair for the same node address is reused. Assigning a different url goes through
			// SyncPairImpl.url, which saves it and resets the last-synced date.
			foreach (SyncPairImpl o in _syncPairs)
			{
				if (o.NodeAddress == provider.Address)
				{
					if (o.url != url)
						o.url = url; // trigger storage mechanism to persist our new url
					return o;
				}

			}

			TimeSpan initialWait = new TimeSpan(0,0,_MIN_WAIT_S_);
			// For a set that has synced, the wait is the time until its timestamp, which is
			// negative once that timestamp is past.
			if (_timeStamp != DateTime.MinValue)
				initialWait = _timeStamp.Subtract(DateTime.Now);
			SyncPairImpl pair = new SyncPairImpl(url, provider, this, new TimeSpan(0,0,(int)_shelfLife), initialWait);
			ServiceManager pairMgr = Network.GetDefaultServiceManager();
			pairMgr.AddService(pair);
			pair.OnProcessMessageCompleted +=new ProcessServiceMessageHandler(SyncPairCompletionProc);
			_syncPairs.Add(pair);
			LOG.INFO(string.Format("added sync pair: {1} -> {0}", url, provider.Address));
			Resync(); // kick off sync to retrieve new content
			return pair;
		}

		private void Resync()
		{
			if (_enabled)
			{
				foreach (SyncPairImpl pair in _syncPairs)
				{
					pair.Update();
				}
			}
		}

		/// <summary>
		/// Matches the saved storepath exactly and case-sensitively, and returns null when nothing
		/// matches.
		/// </summary>
		private IStorageProvider FindSyncPairNode(string path)
		{
			IStorageProvider setsNode = ClientStore.Store._Root.OpenKey(_syncSetNodeAddress);
			string[] pairNames = setsNode.GetSubItemKeys();
			foreach(string name in pairNames)
			{
				IStorageProvider provider = setsNode.OpenKey(name);
				if (provider["storepath"] as string == path)
					return provider;
			}
			return null;
		}

		/// <summary>
		/// Deletes only the pairN entries and leaves the set metadata in place. Each pair is
		/// detached from its completion handler and unregistered before the list is emptied.
		/// </summary>
		public void clear()
		{
			IStorageProvider store = 
				ClientStore.Store._Root.OpenKey(_syncSetNodeAddress);

			string[] pairKeys = store.GetSubItemKeys();
			foreach (string key in pairKeys)
				if (key.StartsWith("pair"))
					store.DeleteKey(key);
			ServiceManager pairMgr = Network.GetDefaultServiceManager();
			foreach (SyncPairImpl pair in _syncPairs)
			{
				pair.OnProcessMessageCompleted -= new ProcessServiceMessageHandler(SyncPairCompletionProc);
				pairMgr.RemoveService(pair);
			}
			_syncPairs.Clear();
		}

		internal void CreateSyncPairNode(string url, string path)
		{
			IStorageProvider store = 
				ClientStore.Store._Root.OpenKey(_syncSetNodeAddress);

			IStorageProvider pairNode = FindSyncPairNode(path);
			if (pairNode != null)
			{ 
				if (pairNode["url"] as string != url)
					pairNode["url"] = url; // node already exists, update url if needed
			}
			else
			{  // check for unused slot for new node
				// Takes the lowest unused pairN slot: with pair0 and pair2 present, the new entry
				// is pair1.
				int ct = 0;
				while (true)
				{
					string nodeName = string.Format("pair{0}", ct);
					if (store.FindKey(nodeName) == null)
					{
						IStorageProvider node = store.OpenKey(nodeName);
						node["url"] = url;
						node["storepath"] = path;
						break;
					}
			
					ct++;
				}
			}
		}		

		internal string TileStorePath
		{
			get { return _tileStoreAddress; }
		}

		/// <summary>
		/// The break right after Remove stops enumeration of the ArrayList once it has changed,
		/// which would otherwise throw. storePath can still be read after removal because it comes
		/// from the pair's own node address.
		/// </summary>
		public void RemovePair(SyncPairImpl pair)
		{
			foreach (SyncPairImpl o in _syncPairs)
			{
				if (pair == o)
				{
					_syncPairs.Remove(pair);
					IStorageProvider node = FindSyncPairNode(pair.storePath);
					node.Delete();
					ServiceManager pairMgr = Network.GetDefaultServiceManager();
					pairMgr.RemoveService(pair);
					break;
				}
			}
		}

		public void SetLastSyncedDate(DateTime date)
		{
			metadata["last"] = date;
			_timeStamp = date;
		}

		/// <summary>
		/// Runs from the UI process queue with the handler and args stored by SyncPairCompleted or
		/// SyncPairError. The queue entry is deleted before the handler runs, and any exception is
		/// logged rather than propagated.
		/// </summary>
		internal static void NotifyAsync(IStorageProvider qEntry)
		{
			LOG.INFO("SyncSet NotifyAsync");
			try
			{
				ClientEventHandler eventHandler = qEntry["eventHandler"] as ClientEventHandler;
				ClientEventArgs args = qEntry["eventArgs"] as ClientEventArgs;
				qEntry.Delete();
				eventHandler(args);
			}
			catch (Exception e)
			{
				StringBuilder msg = new StringBuilder();
				msg.Append("Exception thrown by syncSet event handler: ");
				msg.Append(e.ToString());
				LOG.INFO(msg.ToString()); // stop exceptions from bubbling up to UI
			}
		}
		private void SyncPairCompletionProc(IProcessMessages s)
		{
			// 202, 201, 204, 304 and 200 count as success, while 203 and every other code take the
			// error path.
			switch (s.StatusCode)
			{
				case HttpStatusCode.Accepted:
				case HttpStatusCode.Created:
				case HttpStatusCode.NoContent:
				case HttpStatusCode.NotModified:
				case HttpStatusCode.OK:
					SyncPairCompleted(s);
					break;
				case HttpStatusCode.NonAuthoritativeInformation:
				default:
					SyncPairError(s);
					break;
			}
		}


		private void SyncPairCompleted(IProcessMessages s)
		{
			// While any pair is not yet Ready this call only logs, and a later pair's completion
			// repeats the check.
			bool completed = true;
			foreach (SyncPairImpl pair in _syncPairs)
			{
				if (!pair.Ready)
				{
					LOG.DEBUG(string.Format("SyncSet still waiting for data from url {0}", pair.url));
					completed = false;
					break;
				}
			}
			if (completed)
			{
				LOG.DEBUG(string.Format("SyncSet: all data received for syncSet \"{0}\"", id));

				// The execution context opened here is closed in finally, even if a pair throws
				// during deserialization.
				EventDispatcher.BeginExecutionContext();
				try
				{
					foreach (SyncPairImpl pair in _syncPairs)
					{
						pair.DeserializeDataStream();
						pair.ClearData();	// (reset pair in case we want to reuse & save some memory)
					}
					
					if (_onComplete != null)
					{
						LOG.INFO(string.Format("SyncSet \"{0}\" updated, calling onComplete", id));
                        Hashtable qShared = new Hashtable();
						qShared.Add("eventHandler", _onComplete);
						qShared.Add("eventArgs", new ClientEventArgs(this));
						ZZQueue.IZZQItem qEntry = ThreadManager.UIProcessQueue.EnqueueItem("Complete_" + id, new StorageNodeEventHandler(NotifyAsync), qShared);
					}
					// Recording the current time restarts the shelf-life window that stale and age
					// measure.
					SetLastSyncedDate(DateTime.Now);
					LOG.INFO(string.Format("SyncSet \"{0}\" updated", id));
				}
				finally
				{
					EventDispatcher.EndExecutionContext();
				}
			}
		}

		  
		/// <summary>
		/// onError is queued only when a handler is subscribed, and the last-synced date is left
		/// unchanged.
		/// </summary>
		private void SyncPairError(IProcessMessages service)
		{
			if (_onError != null)
			{
				LOG.INFO(string.Format("SyncSet \"{0}\" failed, calling onError", id));
                Hashtable qShared = new Hashtable();
				qShared.Add("eventHandler", _onError);
				qShared.Add("eventArgs", new ClientEventArgs(this));
				ZZQueue.IZZQItem qEntry = ThreadManager.UIProcessQueue.EnqueueItem("Error_" + id, new StorageNodeEventHandler(NotifyAsync), qShared);
			}
		}

		private IStorageProvider metadata
		{
			get {
				// The set node is opened on every access, so each metadata read or write goes
				// straight to the store.
				IStorageProvider fileNode = ClientStore.Store._Root.OpenKey(_syncSetNodeAddress);
				return fileNode.OpenNodeMetadata();
			}
		}

		/// <summary>
		/// Example: a set last synced at 10:00 with shelfLife 86400 becomes stale just after 10:00
		/// the next day, and a MinValue timestamp reads as stale.
		/// </summary>
		public bool stale
		{
			get
			{
				// Uses the in-memory _timeStamp, which SetLastSyncedDate updates.
				return DateTime.Now > _timeStamp.Add(new TimeSpan(0, 0, (int)_shelfLife));
			}
		}
		[ScriptExport]
		public string id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
				metadata["id"] = value;
			}
		}
		/// <summary>
		/// Whole seconds since _timeStamp, which is very large for a set that has never synced.
		/// </summary>
		public long age
		{
			get
			{
				TimeSpan span = DateTime.Now.Subtract(_timeStamp);
				return (long)span.TotalSeconds;
			}
		}

		ClientEventHandler _onError;
		ClientEventHandler _onComplete;
		/// <summary>
		/// The synchronized accessors lock the instance while delegates are combined or removed.
		/// </summary>
		[ScriptExport]
		public event ClientEventHandler onError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _onError += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _onError -= value; }
		}
		[ScriptExport]
		public event ClientEventHandler onComplete
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _onComplete += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _onComplete -= value; }
		}

		[ScriptExport]
		public SyncPair getSyncPairByPath(string path)
		{
			// Case-insensitive, unlike FindSyncPairNode, and returns null when no pair matches.
			string lcPath = path.ToLower();
			foreach (SyncPairImpl pair in _syncPairs)
				if (pair.storePath.ToLower() == lcPath)
					return pair;
			return null;
		}

		[ScriptExport]
		public SyncPair addSyncPair(string path, string url)
		{			
			// The pair's node lives at the tile store path plus "/" plus path, which storePath
			// strips back off. AddPair runs first, and CreateSyncPairNode then writes or updates
			// the pairN entry.
			SyncPair pair = AddPair(url, ClientStore.Root.createNode(_tileStoreAddress + "/" + path));
			CreateSyncPairNode(url, path);
			return pair;
		}

		public SyncPair[] pairs
		{
			// Copies the list into a new array on each call.
			get { return (SyncPair[])_syncPairs.ToArray(typeof(SyncPair)); }
		}
	}
}
