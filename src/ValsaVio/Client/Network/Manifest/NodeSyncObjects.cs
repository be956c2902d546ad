/*
 * Defines one-shot NodeSyncService subclasses that each fetch one resource for a temporary sync
 * node and record the outcome in SyncState, plus a Factory that builds them and the root SyncTree.
 * For a child object, the Factory reads the node's "sync" metadata and resolves it against the
 * parent's SyncUrl. For the root, it opens a temp node that mirrors the live target under
 * TEMP_SYNC_ROOT, stamps context metadata on it and wraps it in a SyncTree. Each Parse override
 * sets STARTED first and decides COMPLETED or FAILED in a finally block, so every path through
 * Parse ends in one of those two states.
 */
using System;

using ValsaVio;
using ValsaVio.Client;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network.Manifest {
	public class NodeSyncObjects {

		public static TimeSpan DEFAULT_TIME_SPAN_ACTIVE = TimeSpan.FromHours(12);
		public static TimeSpan DEFAULT_TIME_SPAN_INACTIVE = TimeSpan.FromDays(1);
		public static TimeSpan MAXIMUM_SYNC_TIME = TimeSpan.FromMinutes(5);

		// this class is used to setup an in memory markup tree for further parsing
		// by NodeSyncManager
		//
		public class XmlElementSyncObject : NodeSyncService {
			public XmlElementSyncObject(Package package, string url, IStorageProvider temp_node, ISyncNode parent) 
				: base(package,url,"text/xml",TimeSpan.Zero,TimeSpan.Zero,temp_node, parent) {
				// only one element read is needed?
				this.IsOneShot = true;
			}
			
			/// <summary>
			/// Marks the object COMPLETED at once instead of queuing a request, and Parse is empty,
			/// so no fetch is ever made for this object.
			/// </summary>
			public override void Enqueue() {
				// don't enqueue this service, we want to handle the callback
				SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED;
			}
			
			public override void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args) {
				// not needed, callback is handled by root sync object
			}
			
			public override string ToString() {
				return(string.Format("[[XMLSyncObject] [{0}]]",
					base.ToString()));
			}
			
			public void ContinueParsingXML(IStorageNode node, Package package) {
				// this should be where the pub.xml, toc.xml, etc. are further parsed
				// after all the xml elements are parsed in memory
			}
		}
		
		
		public class BitmapSyncObject : NodeSyncService {
			internal BitmapSyncObject(Package package, string url, IStorageProvider temp_node, ISyncNode parent) 
				: base(package,url,"image",TimeSpan.Zero,TimeSpan.Zero, temp_node, parent) {
				// only one bitmap read is needed
				this.IsOneShot = true;
			}
			
			public override void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args) {
				SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED;
				bool isSuccess = false;

				try {
					// _genericFileParse catches its own errors and returns false, so a failed
					// download or write normally shows up here as isSuccess being false rather
					// than as an exception.
					isSuccess = NodeSyncHelper._genericFileParse(args, this.TempNode, "bitmap", _fileStorePath);
				} catch (Exception ex) {
					LOG.WARN(ex, "[BitmapSyncObject] Failed to parse.");
					isSuccess = false;
				} finally {
					if(isSuccess)
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED;
					else
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
				}
			}

			public override string ToString() {
				return(string.Format("[[BitmapSyncObject] [{0}]]",
					base.ToString()));
			}
		}

		
		public class FileSyncObject : NodeSyncService {
			internal FileSyncObject(Package package, string url, IStorageProvider temp_node, ISyncNode parent) 
				: base(package,url,null,TimeSpan.Zero,TimeSpan.Zero, temp_node, parent) {
				// only one file read is needed
				this.IsOneShot = true;
			}
			
			public override void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args) {
				SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED;
				bool isSuccess = false;

				try {
					isSuccess = NodeSyncHelper._genericFileParse(args, this.TempNode, "file", _fileStorePath);
				} catch (Exception ex) {
					isSuccess = false;
					LOG.WARN(ex, "[FileSyncObject] Failed to parse");
				} finally {
					if(isSuccess)
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED;
					else
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
				}
			}

			public override string ToString() {
				return(string.Format("[[FileSyncObject] [{0}]]",
					base.ToString()));
			}
		}

		
		public class StringSyncObject : NodeSyncService {
			internal StringSyncObject(Package package, string url, IStorageProvider temp_node, ISyncNode parent) 
				: base(package, url,"text/plain",TimeSpan.Zero,TimeSpan.Zero, temp_node, parent) {
				// only one string read is needed?
				this.IsOneShot = true;
			}
			
			public override void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args) {
				SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED;
				bool isSuccess = false;

				try {
					// A null args leaves isSuccess false, so the state ends as FAILED. Otherwise
					// the response text goes straight into the temp node's value, with no file
					// written.
					if(args!=null) {
						this.TempNode.Value = args.ResponseString;
						this.TempNode.Type = "string";
						isSuccess = true;
					}
				} catch (Exception ex) {
					LOG.WARN(ex, "[StringSyncObject] Failed to parse");
					isSuccess = false;
				} finally {
					if(isSuccess)
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED;
					else
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
				}
			}

			public override string ToString() {
				return(string.Format("[[StringSyncObject] [{0}]]",
					base.ToString()));
			}
		}


		public class Factory {
			public static XmlElementSyncObject createXmlElementSyncObject(ISyncNode parent, IStorageProvider temp_node, Package package) {
				// With no parent the URL stays empty. With a parent, the parent's SyncUrl is taken
				// as is, and the node's own "sync" metadata is not read.
				string url = "";
				if(parent != null) url = parent.SyncUrl;
				return(new XmlElementSyncObject(package, url, temp_node, parent));
			}
			
			public static BitmapSyncObject createBitmapSyncObject(ISyncNode parent, IStorageProvider tempnode, Package package) {
				string attribute = NodeSyncService.GetMetadata(tempnode, "sync");
				string actualUrl = NodeSyncHelper.normalizeURL(parent.SyncUrl, attribute);
				return(new BitmapSyncObject(package, actualUrl, tempnode, parent));
			}

			public static FileSyncObject createFileSyncObject(ISyncNode parent, IStorageProvider tempnode, Package package) {
				string attribute = NodeSyncService.GetMetadata(tempnode, "sync");
				string actualUrl = NodeSyncHelper.normalizeURL(parent.SyncUrl, attribute);
				return(new FileSyncObject(package, actualUrl, tempnode, parent));
			}
			
			public static StringSyncObject createStringSyncObject(ISyncNode parent, IStorageProvider tempnode, Package package) {
				string attribute = NodeSyncService.GetMetadata(tempnode, "sync");
				string actualUrl = NodeSyncHelper.normalizeURL(parent.SyncUrl, attribute);
				return(new StringSyncObject(package, actualUrl, tempnode, parent));
			}


			public static SyncTree createRootSyncTree(Package package, string url, IStorageNode target, TimeSpan shelflife_active, TimeSpan shelflife_inactive, TimeSpan max_sync_time, DateTime last_sync, bool atomic) {
				// This overload starts the tree with no initial wait.
				return(createRootSyncTree(package, url, target, shelflife_active, shelflife_inactive, TimeSpan.Zero, max_sync_time, last_sync, atomic));
			}

			public static SyncTree createRootSyncTree(Package package, string url, IStorageNode target, TimeSpan shelflife_active, TimeSpan shelflife_inactive, TimeSpan initial_wait, TimeSpan max_sync_time, DateTime last_sync, bool atomic) {

				// use target as the keyroot when creating the temp sync node,
				// and all its children since there are no attributes on the
				// children yet.  Temp child nodes are rooted in temporary sync
				// node at 'any/path/TEMP_SYNC_ROOT/root/child'
				IStorageProvider t_target = Storage.GetNonVolatileReferenceFromNode(target as StorageNode);
				// The temp node's path is the target's path relative to the package store, placed
				// under TEMP_SYNC_ROOT. For a package at "pkg" and a target at "pkg/a/b", the
				// prefix plus its slash is cut, leaving "a/b", so the key opened is
				// "temp_sync_root/a/b".
				IStorageProvider tempNode = NodeSyncManager.OpenTempSyncNode(package, t_target);
				Storage._MakeVolatile(tempNode);

				// populate temp_node context attributes
				NodeSyncService.SetMetadata(tempNode, "sync", url);
				NodeSyncService.SetMetadata(tempNode, "atomic", atomic.ToString());
				// Shelf lives are stored as whole seconds in text, so 12 hours becomes "43200".
				NodeSyncService.SetMetadata(tempNode, "shelflife_active", shelflife_active.TotalSeconds.ToString());          // may not be present
				NodeSyncService.SetMetadata(tempNode, "shelflife_inactive", shelflife_inactive.TotalSeconds.ToString());
				// DateTime.ToString uses the current culture's format, so this text depends on the
				// machine's culture settings.
				NodeSyncService.SetMetadata(tempNode, "lastsynctime", last_sync.ToString());
				NodeSyncService.SetMetadata(tempNode, "src", NodeSyncService.GetMetadata(t_target, "src"));         // may not be present

				tempNode.Type = "storexml";

				// create Sync Tree from temp node
				return(new SyncTree(package, url, "application/welreto-store-xml", shelflife_inactive, initial_wait, tempNode, t_target));
			}
		}
	}
}
