/*
 * Fetches a manifest as storage XML into a temporary node, syncs every part of it and then merges
 * the result into a live target node. Parse loads the response into TempNode and walks its keys: a
 * node with "sync" metadata and a known type becomes a typed sync object, and any other node
 * becomes an XML element sync object whose children are walked in turn. Each sync object is given
 * the object above it as its parent. State changes travel up through RegisterNodeStateChange to
 * the root tree, which calls MergeToLive once it reaches a succeeded or failed state. Outcomes are
 * raised as onSucceeded, onFailed or onNetworkStart through the UI thread queue, and shelf-life
 * metadata sets how often the tree is serviced again.
 */
using System;
using System.Collections;

using ValsaVio.Runtime.Interop;
using ValsaVio.Diagnostics;
using ValsaVio.Client.Network;
using ValsaVio.Client;

namespace ValsaVio.Client.Network.Manifest
{
    [ScriptExport]
    public class SyncTree : NodeSyncService
    {
        /// <summary>
        /// Live storage node that the temporary tree is merged into by the root; MergeToLive
        /// requires it to be non-null.
        /// </summary>
        private readonly IStorageProvider _target_node;

        #region Operations
        /// <summary>
        /// Builds a tree with no sync parent, so when it reaches a succeeded or failed state it
        /// merges to live itself instead of reporting upward.
        /// </summary>
        internal SyncTree(
                    Package package,
                    string url,
                    string mimeType,
                    TimeSpan serviceInterval,
                    TimeSpan initialWait,
                    IStorageProvider temp_node,
                    IStorageProvider target_node)
            : this(null, package, url, mimeType, serviceInterval, initialWait, temp_node, target_node)
        {
        }

        /// <summary>
        /// Passes the temporary node and the parent to the base service; the target node is kept
        /// only by this class.
        /// </summary>
        internal SyncTree(
                    ISyncNode parent,
                    Package package,
                    string url,
                    string mimeType,
                    TimeSpan serviceInterval,
                    TimeSpan initialWait,
                    IStorageProvider temp_node,
                    IStorageProvider target_node)
            : base(package, url, mimeType, serviceInterval, initialWait, temp_node, parent)
        {
            _target_node = target_node;
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised through the UI thread queue after TreeMerge succeeds and lastsynctime has been
        /// stamped on the target.
        /// </summary>
        [ScriptExport]
        public event ClientEventHandler onSucceeded;

        /// <summary>
        /// Raised when registration with the sync tree manager fails or when the merge into the
        /// target fails.
        /// </summary>
        [ScriptExport]
        public event ClientEventHandler onFailed;

        /// <summary>
        /// Raised whenever a state change is registered while the state is SYNC_NODE_STARTED, so it
        /// may fire more than once per sync.
        /// </summary>
        public event ClientEventHandler onNetworkStart;
        #endregion

        #region Overrides
        public override string ToString()
        {
            // Arguments are used out of order, so Atomic prints first, giving "[[SyncTree]
            // [atomic=True|...]]" followed by the base text.
            return string.Format("[[SyncTree] [atomic={1}|{0}]]", base.ToString(), Atomic );
        }

        /// <summary>
        /// Every node that is part of the SyncTree will call this function on global
        /// state changes. This function will handle all responsibilities based on
        /// the global states
        /// </summary>
        public override void RegisterNodeStateChange()
        {
            // The base handling runs first, so the checks below read the state it leaves behind.
            ProcessGenericStateChanges();

            if (SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED)
                NodeSyncHelper._enqueueCallbackToUIThread(onNetworkStart, new ClientEventArgs(this), this);

            if (SyncState == NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED)
            {
                // Moves to SYNC_CHILD_NODES_COMPLETED only when the walk over TempNode's children
                // finds none still syncing; otherwise the state stays as it is until a later
                // change is reported.
                if (!Storage.Walk_Children(TempNode, true, NodeSyncService.isNodeStillSyncing))
                {
                    SyncState = NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_COMPLETED;
                }
            }
            else if (SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_SUCCEEDED
                || SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED)
            {
                // Only the root merges: a nested tree passes the change up to its parent, and the
                // root calls MergeToLive.
                if (SyncParent != null)
                    SyncParent.RegisterNodeStateChange();
                else
                    MergeToLive();
            }
        }
        #endregion

        /// <summary>
        /// Invoke this function when it is time to all the sync tree to initiate a sync.
        /// </summary>
        [ScriptExport]
        public void SyncNode()
        {
            LOG.DEBUG("[SyncTree] SyncNode() invoked for tile: " + this);
            // Drops any earlier registration of this tree before registering it again, so a
            // repeated call starts from a fresh registration.
            NodeSyncManager.SyncTreeManager.removeSyncTree(this);
            if (NodeSyncManager.SyncTreeManager.registerSyncTree(this))
            {
                LOG.DEBUG("[SyncTree] Registering new SyncTree: " + this);
                Enqueue();
            }
            else
            {
                LOG.DEBUG("[SyncTree] Error registering SyncTree: " + this);
                // On a failed registration nothing is enqueued; the only result is the onFailed
                // callback.
                NodeSyncHelper._enqueueCallbackToUIThread(onFailed, new ClientEventArgs(this), this);
            }
        }

        /// <summary>
        /// This function will be invoked after the call back has been given
        /// the contents of the web request.
        /// </summary>
        public override void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args)
        {
            // Refuses to parse while a parse is running or child nodes are still syncing;
            // succeeded, failed and enqueued trees may be parsed again.
            if (SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_PARSING
                || SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED
                || SyncState == NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED
                || SyncState == NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_COMPLETED)
            {
                LOG.DEBUG("[SyncTree] **** An attempt was made to Parse() a SyncTree that is still syncing. This is disallowed. : " + this);
                return;
            }
            LOG.INFO("SyncTree: " + this + "\nBeginning Parse: " + DateTime.Now.ToString());
            SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_PARSING;

            LOG.INFO("[SyncTree] SyncTree sync and merge started: " + this);
            // Clears the merge guard left set by an earlier successful merge, so this cycle can
            // merge again.
            _merging = false;

            // parse retrieved stream as StorageXML into temp store
            Hashtable h = new Hashtable();
            
            // Top-level sync objects created from this parse get this tree as their sync parent.
            h["_PARENT"] = this;
            
            IDataParser xml_parser = new StoreXMLParser();
            
            // A stream that fails to parse marks the tree failed, and no child sync objects are
            // created.
            if (!xml_parser.Parse(this.TempNode, args.ResponseStream, "[SyncTree] failed to parse node: " + args.Url))
            {
                SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
            }
            else
            {
                foreach (string key in this.TempNode.GetSubItemKeys())
                {
                    // Any key containing "metadata", for example "tilemetadata", is skipped along
                    // with the manifest metadata.
                    if (key.IndexOf("metadata") > -1)
                    {
                        // exclude the manifest metadata
                        continue;
                    }

                    this._recursiveNodeSync(this.TempNode.OpenKey(key), h);
                }

                // Set once every child has been enqueued; the children's later state reports move
                // the tree on from here.
                SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED;
            }

            DebugNodeDump("Manfisto Parse resuts:...", this.TempNode);

            LOG.INFO("SyncTree: " + this + "\nEnding Parse: " + DateTime.Now.ToString());
        }
        /// <summary>
        /// Guards against merging twice when terminal state changes are reported more than once. It
        /// stays true after a successful merge until the next Parse and is cleared again when a
        /// merge fails.
        /// </summary>
        private bool _merging = false;
        private void MergeToLive()
        {
            if (_merging)
                return;
            
            _merging = true;
            LOG.DEBUG("***************************************");
            LOG.DEBUG("[SyncTree] >>> Merging To Live >>> : " + this);
            LOG.DEBUG("***************************************");
            LOG.INFO("SyncTree: " + this + "\nBeginning Merge to Live: " + DateTime.Now.ToString());

            // verify consistency
            CONSTRAINT.REQUIRE(SyncParent == null, "[SyncTree] Error invoking MergeToLive, invoked but not by root: " + this);
            CONSTRAINT.REQUIRE(_target_node != null, "[SyncTree] _target_node is null");
            CONSTRAINT.REQUIRE(
                SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_SUCCEEDED
                    || SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED,
                    "[SyncTree] Root node has not finished syncing");

            // On success the time of this merge is written to the target's lastsynctime metadata,
            // which _setServiceIntervalToActive later reads back.
            if (NodeSyncManager.TreeMerge(this.TempNode, _target_node,this.Package))
            {
                LOG.INFO("[SyncTree] SyncTree sync and merge successfull: " + this);
                // after the node has completely finished syncing set the lastSyncTime metadata
                NodeSyncService.SetMetadata(_target_node, "lastsynctime", DateTime.Now.ToString());
                NodeSyncHelper._enqueueCallbackToUIThread(onSucceeded, new ClientEventArgs(this), this);
            }
            else
            {
                LOG.INFO("[SyncTree] SyncTree sync and merge failed: " + this);
                // Cleared after a failure so a later terminal state change can attempt the merge
                // again.
                _merging = false;
                NodeSyncHelper._enqueueCallbackToUIThread(onFailed, new ClientEventArgs(this), this);
            }


            // Whatever the merge outcome, the tree goes back to the enqueued state, ready for its
            // next service cycle.
            SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_ENQUEUED;

            LOG.INFO("SyncTree: " + this + "\nEnding Merge to Live: " + DateTime.Now.ToString());
        }

        internal void _setServiceIntervalToInactive()
        {
            // Reads the inactive shelf life in seconds. When it is empty, the default is written
            // back into TempNode so later reads find it. For example, "3600" yields an interval of
            // one hour.
            int shelf_life = 0;
            string shelfInactiveMetadata = NodeSyncService.GetMetadata(this.TempNode,
                    "shelflife_inactive"); ;
            if (string.Empty.Equals(shelfInactiveMetadata))
            {

                shelf_life = (int)NodeSyncObjects.DEFAULT_TIME_SPAN_INACTIVE.TotalSeconds;
                NodeSyncService.SetMetadata(this.TempNode, "shelflife_inactive",
                        shelf_life.ToString());
                shelfInactiveMetadata = shelf_life.ToString();
            }

            // shelflife attribute of sync node controls how often client checks for
            // new content set
            shelf_life = Convert.ToInt32(shelfInactiveMetadata);
            // Whole seconds only; a value that Convert.ToInt32 cannot read throws before the
            // interval is changed.
            TimeSpan ts = new TimeSpan(0, 0, 0, shelf_life);
            this.ServiceInterval = ts;
        }

        /// <summary>
        /// after each boot we should kick all subsequent sync trees immediately.
        /// If they are never active then this doesn't matter, if they are then they
        /// will auto pickup changes on next sync. If we don't sync now, then we won't
        /// pick up changes until the service interval is met.
        /// </summary>
        internal void _setServiceIntervalToActive()
        {
            int shelf_life = 0;
            string shelfActiveMetadata = NodeSyncService.GetMetadata(this.TempNode, "shelflife_active");
            if (string.Empty.Equals(shelfActiveMetadata))
            {
                //use default
                shelf_life = (int)NodeSyncObjects.DEFAULT_TIME_SPAN_ACTIVE.TotalSeconds;
                NodeSyncService.SetMetadata(this.TempNode, "shelflife_active",
                        shelf_life.ToString());
                shelfActiveMetadata = shelf_life.ToString();
            }

            // shelflife attribute of sync node controls how often client checks for
            // new content set
            shelf_life = Convert.ToInt32(shelfActiveMetadata);
            TimeSpan ts = new TimeSpan(0, 0, 0, shelf_life);
            this.ServiceInterval = ts;

            // Next due time is last service plus interval. A tree never serviced in this run, with
            // LastServiceTime at MinValue, falls back to the stored lastsynctime. With no stored
            // time, MinValue plus the interval lies in the past, so the tree is kicked.
            DateTime future_ds = base.LastServiceTime + this.ServiceInterval;
            if (base.LastServiceTime == DateTime.MinValue)
            {
                // fall back to the last sync time stored in the node metadata
                string lastSync = NodeSyncService.GetMetadata(this.TempNode, "lastsynctime");
                if (!string.IsNullOrEmpty(lastSync))
                    future_ds = DateTime.Parse(lastSync) + this.ServiceInterval;
            }

            LOG.DEBUG("[SYNCTREE] _setServiceIntervalToActive: " + this);
            // Example: interval 600 s, last sync 10:00, now 10:15, so the due time of 10:10 has
            // passed and both delays are zeroed so the service runs at once.
            if (DateTime.Now > future_ds)
            {
                base.InitialDelay = TimeSpan.Zero;
                base.TimeToService = TimeSpan.Zero;
                LOG.DEBUG("[SYNCTREE] Kicking sync of: " + this);
            }
        }

        internal bool _recursiveNodeSync(
                        IStorageProvider node,
                        Hashtable data)
        {
            string storeType = node.Type;
            string strShelfLife = NodeSyncService.GetMetadata(node, "sync");
            // The check is made on the node's address, so any node under a path containing
            // "metadata" is skipped along with everything below it.
            bool ignoreAtThisLevel = (node.Address.IndexOf("metadata") > -1);
            ISyncNode par = data["_PARENT"] as ISyncNode;

            try
            {
                if (ignoreAtThisLevel)
                {
                    return false;
                }

                // Nodes carrying "sync" metadata and a non-empty type are leaves handed to typed
                // sync objects. "storexml" and "string" both get string sync objects, and a typed
                // node of any other type gets no sync object at all.
                if (!strShelfLife.Equals(string.Empty)
                    && storeType != null
                    && !storeType.Equals(string.Empty))
                {
                    if (storeType.Equals("storexml"))
                    {
                        NodeSyncObjects.StringSyncObject sync_object = NodeSyncObjects.Factory.createStringSyncObject(par, node, this.Package);
                        sync_object.Enqueue();
                        return false;
                    }

                    if (storeType.Equals("bitmap"))
                    {
                        NodeSyncObjects.BitmapSyncObject sync_object = NodeSyncObjects.Factory.createBitmapSyncObject(par, node, this.Package);
                        sync_object.Enqueue();
                        return false;
                    }

                    if (storeType.Equals("string"))
                    {
                        NodeSyncObjects.StringSyncObject sync_object = NodeSyncObjects.Factory.createStringSyncObject(par, node, this.Package);
                        sync_object.Enqueue();
                        return false;
                    }

                    if (storeType.Equals("file"))
                    {
                        NodeSyncObjects.FileSyncObject sync_object = NodeSyncObjects.Factory.createFileSyncObject(par, node, this.Package);
                        sync_object.Enqueue();
                        return false;
                    }
                }
                else
                {
                    // add an XmlElementSyncObject for this node and recurse into its children
                    NodeSyncObjects.XmlElementSyncObject xml_sync_object = NodeSyncObjects.Factory.createXmlElementSyncObject(par, node, this.Package);
                    // The container is enqueued before its children and then becomes their sync
                    // parent through the new table.
                    xml_sync_object.Enqueue();
                    Hashtable h = new Hashtable();
                    h["_PARENT"] = xml_sync_object;

                    foreach (string key in node.GetSubItemKeys())
                        _recursiveNodeSync(node.OpenKey(key), h);
                    return false;
                }

            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so the caller's loop goes on with the sibling
                // nodes.
                LOG.WARN(e, "Problem evaluating manifest data");
            }
            // Every path returns false, so callers cannot tell whether a sync object was created.
            return false;
        }
    }
}
