using System;



using ValsaVio.Client.Network;


using Storage = ValsaVio.Client.Storage;



using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network.Manifest
{
	public abstract class NodeSyncService : PeriodicServiceBase, ISyncNode
	{
		public readonly string _fileStorePath;

		private readonly ValsaVio.Client.Package _package;
		public ValsaVio.Client.IStorageProvider _temp_node;
		private readonly ISyncNode _SyncParent;

		public NodeSyncService(ValsaVio.Client.Package package, string url, string mime, TimeSpan serviceInterval, TimeSpan initialWait, ValsaVio.Client.IStorageProvider tempNode, ISyncNode parent)
			: base(package, url, mime, serviceInterval, initialWait)
		{
			if( package == null ) {
				throw new ArgumentNullException("package");
			}
			_fileStorePath = Storage._GetNodeStaticBaseDir(tempNode);
			_package = package;
			_temp_node = tempNode;
			_SyncParent = parent;
			// TempNode must be assigned before this line, because the SyncState setter writes into
			// it. The setter also calls the virtual RegisterNodeStateChange, so overrides run
			// before any derived constructor body has run.
			SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_NOT_ENQUEUED;
		}

		public virtual ISyncNode SyncParent { get { return _SyncParent; } }
		
		public ValsaVio.Client.Package Package { get { return _package; } }

	public string SyncUrl {
		get {
			string uri = GetMetadata("sync");			
			if( !String.Empty.Equals(uri) ) {
				// A value starting with "./" is resolved against the parent's sync url and written
				// back. Later reads then return the stored absolute url directly.
				if( !uri.StartsWith("./") ) {
					return uri;
				}
				else {
					if( SyncParent != null ) {
						string url = NodeSyncHelper.normalizeURL(SyncParent.SyncUrl,uri);
						SyncUrl = url;
						return url;	
					}
					else {
						CONSTRAINT.REQUIRE( SyncParent != null,"[NSS ERROR] Root NSO does not have a sync url specified");
					}
					return String.Empty;
				}
			}
			else {
				// With no "sync" entry, a child inherits its parent's url and caches it. A root
				// without one fails the constraint and gets an empty string.
				if( SyncParent != null ) {
					SyncUrl = SyncParent.SyncUrl;
					return SyncParent.SyncUrl;
				}
				
				CONSTRAINT.REQUIRE( SyncParent != null,"[NSS ERROR] Root NSO does NOT have a sync url specified");

				return String.Empty;
			}
		}
		set { SetMetadata(TempNode,"sync", value); }
	}
		
	// atomic tells me that the parent sync will not succeed until the last child sync is succesful.
	//  atomic implements the AND operation amongst children: all children must succeed.
	public bool Atomic {
		// Always true, and assignments are ignored, so every container requires all children to
		// succeed.
		get { return true; }
		set { }
	}
		
		public IStorageProvider TempNode { get { return _temp_node; } set { _temp_node = value;} }
		
		public bool Equals(NodeSyncService other) {
			// two Sync Services are equal if they will create the same node in the resolved
			// storage system.
		if( !(other == null) && TempNode.Address.Equals(other.TempNode.Address) ) {
				return true;
			}
			return false;
		}
		
		public override bool Equals(object other) {
			return this.Equals(other as NodeSyncService);
		}
		
		public override int GetHashCode() {
			return TempNode.Address.GetHashCode();
		}
		
		public virtual NodeSyncStates.SyncStateEnum SyncState {
			get {
				return NodeSyncStates.getEnumFromString(GetMetadata(TempNode,"node_sync_status"));
			}
			set {
				// The status is written before RegisterNodeStateChange so that the re-evaluation
				// reads the new value. ProcessGenericStateChanges may assign SyncState again, so
				// one assignment can chain from COMPLETED to SUCCEEDED or FAILED, and then on to
				// the parent.
				SetMetadata(TempNode,"node_sync_status",NodeSyncStates.getStringFromEnum(value));
				RegisterNodeStateChange();
			}
		}
		
		public string GetMetadata(string key) {
			return GetMetadata(TempNode,key);
		}
		
		/// <summary>
		/// Returns an empty string for a null node or key, a missing entry, or a non-string value.
		/// Callers treat empty as "no value".
		/// </summary>
		public static string GetMetadata(ValsaVio.Client.IStorageProvider node, string key) {
			if( node == null || key == null ) {
				return string.Empty;
			}

		if( node.HasChildren ) { 
				ValsaVio.Client.IStorageProvider metaData = node.FindKey("metadata");
				if( metaData != null && metaData.HasChildren ) {
				if( metaData.FindKey(key) != null ) {
				object theValue = metaData.FindKey(key).Value;
				  string result = theValue as string;
				if( result == null ) {
									return String.Empty;
								} else {
									return result;
								}
					}
				}
		}
		return string.Empty;
	}
	
		public static void SetMetadata(ValsaVio.Client.IStorageProvider node, string key, string value)
		{
			ValsaVio.Client.IStorageProvider metadata = node.OpenKey("metadata");
			metadata.OpenKey(key).Value = value;
		}

		public void SetMetadata(string key, string value) {
			SetMetadata(TempNode,key,value);
		}

		public static void RemoveMetadata(ValsaVio.Client.IStorageProvider node, string key)
		{
			ValsaVio.Client.IStorageProvider metadata = node.FindKey("metadata");

		if( metadata != null ) {
			ValsaVio.Client.IStorageProvider found = metadata.FindKey(key);
			if( found != null ) {
			found.Value = "";
			found.Delete();
			}
		}
	}


		public void RemoveMetadata(string key) {
			RemoveMetadata(TempNode,key);
		}

		public void DebugDump() {
			DebugDump(null);
		}
	
		public void DebugDump(string message) {
			DebugNodeDump(message, this.TempNode);
		}

	private static void _dumpNode(ValsaVio.Client.IStorageProvider node) {
		// Nodes whose address contains "metadata" are skipped, so only content nodes are logged.
		if( node.Address.IndexOf("metadata") > -1 ) {
			return;
		}

		string syncState = GetMetadata(node, "node_sync_status");
		LOG.DEBUG(String.Format("[NSS] [NODE] [{0} | {1}]", node.Address, syncState));
	}

	public static void DebugNodeDump( string msg, IStorageProvider node) {
			if( msg != null ) {
				LOG.DEBUG(String.Format("[{0}]",msg));
			}

		Storage.Walk(node, _dumpNode);
	}

	public virtual void Enqueue() {
			// The service is removed first so it is never queued twice. The state is set to
			// ENQUEUED before re-adding, so it already holds when the manager picks the service
			// up.
			ServiceManager serviceManager = Network.OpenServiceManager(SyncUrl);
		// We remove it first, because it might be in the queue right now
		serviceManager.RemoveService(this);
		SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_ENQUEUED;
		// Now re-add it.
		serviceManager.AddService(this);
	}

	public virtual void RegisterNodeStateChange()
	{
		ProcessGenericStateChanges();
		// a child has finished, so we check whether any are still syncing
		if( SyncState == NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED ) {
			if( !Storage.Walk_Children(this.TempNode,true,NodeSyncService.isNodeStillSyncing) )
				SyncState = NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_COMPLETED;
		}
		else if( SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_SUCCEEDED ||
				SyncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED ) {
			if( SyncParent != null ) {
				this.SyncParent.RegisterNodeStateChange();
			}
		}
		
	}
		
	protected void ProcessGenericStateChanges()
	{
		switch(this.SyncState)
		{
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_STATE_UNKNOWN:
				// this is BAD, i don't want it to happen at all.
			break;
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_NOT_ENQUEUED:
				break;
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_ENQUEUED:
				break;
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_PARSING:
				break;
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED:
				break;
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_COMPLETED:
				// If any child is still syncing, this node parks in CHILD_NODES_NOT_COMPLETED. A
				// child reaching a terminal state calls back into this node's
				// RegisterNodeStateChange.
				if( Storage.Walk_Children(this.TempNode,true,NodeSyncService.isNodeStillSyncing) ) {
					// * there are some still syncing, so we wait for them.
					this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED;
				} else {
					// * no children are syncing, and we are container sync - walk over 'em all and check for failures.
					this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_COMPLETED;
				}
				break;
			case NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_COMPLETED:
				if( this.Atomic ) {
				// as container we walk over 'em all and check for failures....			
					if( Storage.Walk_Children(this.TempNode,true,NodeSyncService.areThereAnyFailures) ) {
						// * we found some failures
								this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
					} else {
								this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_SUCCEEDED;
							}
			} else {
				// we are ok with just this kid having completed
				this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_SUCCEEDED;
			}
			break;
		case NodeSyncStates.SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED:
			// we don't have anything to do here, as we are waiting for a child to finish
			break;
		}
	}
	
		public void Sync() {
			WelretoXMLHttpRequestService httpRequestService = new WelretoXMLHttpRequestService(this.Package);
		httpRequestService.Reset();
		httpRequestService.HttpRequestMethod = HttpRequestMethod.GET;
			httpRequestService.Address = this.GetMetadata("sync");

			// The handler is attached before the request is queued, so no status update is missed.
			httpRequestService.ServiceStatusUpdated += WebRequestHandler;
		Network.GetDefaultServiceManager().AddService(httpRequestService);
	}
	
	public abstract void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args);
	
	public override string ToString()
	{
			if( SyncParent != null ) {
				// This includes the parent's ToString, so the output lists the whole chain up to
				// the root.
				return String.Format("[{0}|{1}|{2}]",TempNode.Address,SyncState,SyncParent);
			} else {
				return String.Format("[NSO] [{0}|{1}]",base.Address,SyncState);
			}
	}

	public override void ProcessMessage(ValsaVio.Client.Network.Connection connection) {
				// The fetch runs on the default service manager. This message completes without
				// waiting for it.
				this.Sync();
				base.ProcessMessageCompleted(connection);
	}
	


	internal static bool areThereAnyFailures(IStorageProvider node, bool AbortOnTrue) {
		string oldSyncStatus = GetMetadata(node,"node_sync_status");
		if( String.Empty.Equals(oldSyncStatus) ) {
			return false;
		}
		
		NodeSyncStates.SyncStateEnum syncState = NodeSyncStates.getEnumFromString(oldSyncStatus);
		if( syncState == NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED ) {
			return true;
		}
		
		return false;
	}

	// this removes nodes that are "dead"... the assumption is that we can do a walk on the nodes and only attempt to process
	// nodes that are in enqeueued or started state
	internal static bool isNodeStillSyncing(IStorageProvider node, bool AbortOnTrue) {
		// we don't process changes to metadata
			if( node.Address.IndexOf("metadata") > -1 ) {
			return false;
		}
		
		string oldSyncStatus = GetMetadata(node,"node_sync_status");
		if( String.Empty.Equals(oldSyncStatus) ) {
			return false;
		}
		
		NodeSyncStates.SyncStateEnum syncState = NodeSyncStates.getEnumFromString(oldSyncStatus);
		// Only FAILED and SUCCEEDED are terminal. Any other parsed status, including UNKNOWN,
		// counts as still syncing. Nodes with no status are ignored.
		switch( syncState ) {
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED:
				return false;
			case NodeSyncStates.SyncStateEnum.SYNC_NODE_SUCCEEDED:
				return false;
		}
		LOG.DEBUG(String.Format("[NSS] Found node still syncing [{0} | {1}]", node.Address, oldSyncStatus));
		return true;
	}
	
		private void WebRequestHandler(object sender, WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs serviceStatusUpdatedArgs) {
		// Exceptions are only logged, so the node keeps whatever state it had, except that an
		// exception from Parse marks the node failed.
		try {
			switch( serviceStatusUpdatedArgs.State) {
				case HttpRequestState.COMPLETED_SUCCESS:
					{
								try {
									this.Parse(serviceStatusUpdatedArgs);
								} catch(Exception parseError) {
									LOG.WARN(parseError,String.Empty);
									this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
								}
					}
					break;
				case HttpRequestState.COMPLETED_FAILED:
					{
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_FAILED;
					}
					break;
				case HttpRequestState.STARTED:
					{
						this._onSyncStartedCallback();
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED;
					}
					break;
				case HttpRequestState.WAITING:
					{
						// WAITING is reported as STARTED, but without raising the started event.
						this.SyncState = NodeSyncStates.SyncStateEnum.SYNC_NODE_STARTED;
					}	
					break;
			}		
		} catch(Exception e) {
			LOG.WARN(e,String.Empty);
		}
	}

		private void _onSyncStartedCallback() {
			// Listeners are invoked on the UI thread, not on the request's thread.
			if( this.onSyncStartedEvent != null ) {
				NodeSyncHelper._enqueueCallbackToUIThread(onSyncStartedEvent, new ClientEventArgs(this),this);
			}
		}

		public event ClientEventHandler onSyncStartedEvent;
	}
}
