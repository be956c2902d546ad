/*
 * Wraps one URL-to-store-path sync pair as a network service owned by a SyncSetImpl. Url changes
 * are persisted through the owning set, and the store path is derived from the pair's storage node
 * address.
 */
using System;

using ValsaVio.Runtime.Interop;
using ValsaVio.Client;
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
	public class SyncPairImpl : SyncPairService, SyncPair 
	{
		private SyncSetImpl _set;
		public SyncSet syncSet 
		{ 
			get { return _set; }
		}

		[ScriptExport]
		public string url
		{
			get 
			{
				return Address; 
			}
			set
			{
				Address = value;
				// Changing the url saves it for this store path, discards buffered data and resets
				// the set's last-synced date to MinValue, so the set reads as stale until the next
				// completed sync.
				_set.CreateSyncPairNode(Address, storePath);
				LOG.INFO(string.Format("SyncPair url change: {0} -> {1}", storePath, Address));
				ClearData();
				_set.SetLastSyncedDate(DateTime.MinValue);
			}
		}

		public string storePath
		{
			get 
			{
				CONSTRAINT.REQUIRE(NodeAddress.StartsWith(_set.TileStorePath), "error: sync pair path not under tile store path");
				// Strips the tile store path and the separator after it: with TileStorePath
				// "a/store" and NodeAddress "a/store/news" the result is "news".
				return NodeAddress.Substring(_set.TileStorePath.Length + 1);
			}
		}

		public SyncPairImpl(string url, StorageProviderReference node, SyncSetImpl owner,
					TimeSpan contentInterval, TimeSpan initialWait)
			: base(owner.Owner, url, node, contentInterval, initialWait)
		{
			_set = owner;
		}
		public void remove()
		{
			// The set removes the pair from its list, deletes its persisted entry and unregisters
			// it from the service manager.
			_set.RemovePair(this);
		}
	}
}
