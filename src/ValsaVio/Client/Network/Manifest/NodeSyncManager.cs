using System;
using System.Collections;
using System.IO;

using ValsaVio;
using ValsaVio.Client;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network.Manifest {
	public class NodeSyncManager {
		public class SyncTreeManager {
			private static readonly WrappedHashtable _manifestList;
			private static readonly WrappedArrayList _empty_array_list;

			static SyncTreeManager() {
				_empty_array_list = new WrappedArrayList();
				_manifestList = new WrappedHashtable();
			}

			/// <summary>
			/// Trees are grouped by package name, which the tile lookups below use as the tile id.
			/// Returns false when this tree is already registered.
			/// </summary>
			public static bool registerSyncTree(SyncTree syncTree) {
				if(!_manifestList.Contains(syncTree.Package.Name)) _manifestList[syncTree.Package.Name] = new WrappedArrayList();
				WrappedArrayList syncTreeList = _manifestList[syncTree.Package.Name] as WrappedArrayList;
				if(syncTreeList != null && !syncTreeList.Contains(syncTree)) { syncTreeList.Add(syncTree); return(true); } else return(false);
			}

			public static void setSyncTreesToActiveForTileID(string tileid) {
				foreach(object l_syncTree in getSyncTreeForTileID(tileid)) {
					SyncTree syncTree = l_syncTree as SyncTree;
					if(syncTree!=null) syncTree._setServiceIntervalToActive();
				}
			}

			public static void setSyncTreesToInActiveForTileID(string tileid) {
				foreach(object l_syncTree in getSyncTreeForTileID(tileid)) {
					SyncTree syncTree = l_syncTree as SyncTree;
					if(syncTree!=null) syncTree._setServiceIntervalToInactive();
				}
			}

			/// <summary>
			/// Returns a shared empty list for unknown ids; callers only enumerate it.
			/// </summary>
			internal static WrappedArrayList getSyncTreeForTileID(string tileid) {
				if(_manifestList!=null && _manifestList.Contains(tileid)) {
					WrappedArrayList tileSyncTreeList = _manifestList[tileid] as WrappedArrayList;
					if(tileSyncTreeList!=null) return(tileSyncTreeList);
				}
				return(_empty_array_list);
			}

			internal static void removeSyncTree(SyncTree syncTree_to_remove) {
				if(_manifestList!=null && _manifestList.Contains(syncTree_to_remove.Package.Name)) {
					WrappedArrayList tileSyncTreeList = _manifestList[syncTree_to_remove.Package.Name] as WrappedArrayList;
					if(tileSyncTreeList!=null) {
						tileSyncTreeList.Remove(syncTree_to_remove);
						Network.GetDefaultServiceManager().RemoveService(syncTree_to_remove);
					}
				}
			}

			/// <summary>
			/// Stops every tree of the tile in the service manager, then drops the tile's whole
			/// entry.
			/// </summary>
			internal static void removeAllSyncTreesForTileID(string tileid) {
				if(_manifestList!=null && _manifestList.Contains(tileid)) {
					WrappedArrayList tileSyncTreeList = _manifestList[tileid] as WrappedArrayList;
					if(tileSyncTreeList!=null) {
						foreach(object l_syncTree in tileSyncTreeList) { SyncTree syncTree = l_syncTree as SyncTree; Network.GetDefaultServiceManager().RemoveService(syncTree); }
						_manifestList.Remove(tileid);
					}
				}
			}
		}

		private static readonly NodeSyncManager _manager;
		public static readonly string TEMP_SYNC_ROOT = @"temp_sync_root";
		private static readonly string KEY_TARGET_NODE = "_TARGET_NODE";
		private static readonly string KEY_PACKAGE = "_PACKAGE";
		
		static NodeSyncManager() { if(_manager == null) _manager = new NodeSyncManager(); }
		public NodeSyncManager Singleton { get { return(_manager); } }
		private NodeSyncManager() {}

		private static void _clear() { }

		// helper function
		private static string GetTempSyncNodePath(string package_address, IStorageProvider target_node) {
			string node_path = target_node.Address;

			// trim off package address prefix
			if(node_path.StartsWith(package_address)) node_path = node_path.Substring(package_address.Length + 1);

			// trim off all preceding slashes
			node_path = node_path.TrimStart(@"/".ToCharArray());

			return(node_path);
		}

		public static IStorageProvider OpenTempSyncNode(Package package, IStorageProvider target_node) {
			string temp_node_path = null;
			IStorageProvider package_node = Storage.GetNonVolatileReferenceFromNode(package.Store as StorageNode);

			temp_node_path = GetTempSyncNodePath(package_node.Address, target_node);
			return(package_node.OpenKey(TEMP_SYNC_ROOT + @"/" + temp_node_path));
		}

		public static IStorageProvider FindTempSyncNode(Package package, IStorageProvider target_node) {
			string temp_node_path = null;
			IStorageProvider package_node = Storage.GetNonVolatileReferenceFromNode(package.Store as StorageNode);

			temp_node_path = GetTempSyncNodePath(package_node.Address, target_node);
			return(package_node.FindKey(TEMP_SYNC_ROOT + @"/" + temp_node_path));
		}

		/// <summary>
		/// Inverse of OpenTempSyncNode: "p/temp_sync_root/a/b" opens "p/a/b". Returns null when the
		/// node is not under the package or not under the temp root.
		/// </summary>
		public static IStorageProvider OpenLiveNodeFromSyncNode(Package package, IStorageProvider temp_node) {
			IStorageProvider package_node = Storage.GetNonVolatileReferenceFromNode(package.Store as StorageNode);

			// trim off package address prefix
			string package_address = package_node.Address;
			string temp_node_path = temp_node.Address;
			if(temp_node_path.StartsWith(package_address)) temp_node_path = temp_node_path.Substring(package_address.Length + 1); else return(null);

			// trim off all preceding slashes
			temp_node_path = temp_node_path.TrimStart(@"/".ToCharArray());

			// trim off temp sync root
			string temp_node_data_path = null;
			if(temp_node_path.StartsWith(TEMP_SYNC_ROOT)) temp_node_data_path = temp_node_path.Substring(TEMP_SYNC_ROOT.Length + 1); else return(null);

			return(package_node.OpenKey(temp_node_data_path));
		}

		public static string GetFileStorePathForPackage(Package package) { return(System.IO.Path.Combine(System.IO.Path.Combine(ClientStore.RootStorePath, @"Tiles"), package.Name)); }

		// 2 nodes merge algorithm
		// (1) walk the source node
		// (2) on the last level, check if a target node exists
		// (3) if it doesn't, then move a copy of the source node to appropriate target node
		// (4) if it does, just deep copy the source node to the appropriate target node
		public static bool MergeNodes(IStorageProvider source_node, IStorageProvider target_node, Package package) {
			bool result = true;
			Hashtable cmap = new Hashtable();
			cmap[KEY_PACKAGE] = package;
			bool parentFirst = true;
			try { result = Storage.Walk_BreadthFirst(source_node, ref cmap, parentFirst, new Storage.ProcessNode_WithHashtableRef_AbortOnFalse(_copyNodeToTarget)); } catch { result = false; } finally {}
			return(result);
		}

		/// <summary>
		/// Nodes named "volatile" are skipped. A live node that is already a "storagenode" keeps
		/// its type and only takes the value.
		/// </summary>
		private static bool _copyNodeToTarget(IStorageProvider source_node, ref Hashtable data, bool pf) {
			bool result = true;
			try {
				Package package = data[KEY_PACKAGE] as Package;
				if(source_node.Name=="volatile") return(true);
				IStorageProvider target_node = OpenLiveNodeFromSyncNode(package, source_node);
				target_node.Value = source_node.Value;
				if(target_node.Type!="storagenode") target_node.Type = source_node.Type;
			} catch { result = false; } finally {}
			return(result);
		}


		// Requires: target is less complete than source node
		private static bool _deleteNodeInTarget(IStorageProvider source_node, ref Hashtable data, bool pf) {
			bool result = true;
			try {
				Package package = data[KEY_PACKAGE] as Package;
				IStorageProvider temp_node = FindTempSyncNode(package, source_node);

				if(temp_node == null) source_node.Delete(); // there was something in target that no longer exists in source
			} catch { result = false; } finally {}
			return(result);
		}


		// this method should handle syncing whole nodes, i.e. the node is "atomic", send a delete node command to target if the source node doesn't contain the target node
		internal static bool TreeMerge(IStorageProvider source_node, IStorageProvider target_node, Package package) {
			bool result = true;
			Hashtable cmap = new Hashtable();
			cmap[KEY_TARGET_NODE] = target_node;
			cmap[KEY_PACKAGE] = package;
			bool parentFirst = true;

			// merge source tree into target tree then traverse and collect target tree nodes not present in source call delete on those target tree nodes and all subtree nodes in the target tree
			try {
				result = Storage.Walk_BreadthFirst(source_node,
																					  ref cmap,
																						parentFirst,
																						new Storage.ProcessNode_WithHashtableRef_AbortOnFalse(_mergeNodeToTarget));
				if(result)
					Storage.Walk_BreadthFirst(target_node, ref cmap, false, new Storage.ProcessNode_WithHashtableRef_AbortOnFalse(_deleteNodeInTarget));
			} catch { result = false; } finally {
				// clean out subtree nodes of temp sync tree
				foreach (string subKey in source_node.GetSubItemKeys()) {
					// if it was a public key, the contents would have been deleted in a node merge already
					if(subKey!="metadata") source_node.DeleteKey(subKey);
				}
			}
			return(result);
		}

		/// <summary>
		/// Nodes without "atomic" metadata count as atomic. An atomic node whose status is FAILED
		/// returns false, which aborts the whole walk.
		/// </summary>
		private static bool _mergeNodeToTarget(IStorageProvider source_node, ref Hashtable data, bool AbortOnFalse) {
			Package package = data[KEY_PACKAGE] as Package;
			string atomic = NodeSyncService.GetMetadata(source_node, "atomic");
			bool isAtomic = true; // true by default
			if(atomic != null && atomic != String.Empty) isAtomic = Boolean.Parse(atomic);
			NodeSyncStates.SyncStateEnum sse = NodeSyncStates.getEnumFromString(NodeSyncService.GetMetadata(source_node, "node_sync_status"));

			// CHECK FOR ATOMIC FAILURE
			if(isAtomic && sse == NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED)return(false); // jump out of walk with hashtable ref with aborting
			// MERGE NODES
			data[KEY_TARGET_NODE] = OpenLiveNodeFromSyncNode(package, source_node);
			if(!_copyNodeToTarget(source_node, ref data, false)) return(false);
			
			return(true);
		}
	}
}
