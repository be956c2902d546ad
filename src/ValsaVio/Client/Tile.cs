/*
 * Implements the script-facing tile object: scripts reach canvases, views, timers, network helpers
 * and sync trees through the exported members, and the client drives the internal lifecycle
 * methods OnLoad, OnViewChanged, OnUnload, EnteredFull and LeavingFull. The canvas setters size
 * and tag the thumb, quarter and full canvases from the client control's dimensions, and a click
 * on the quarter canvas pushes a full view for this tile. Network activity from request objects
 * and sync trees flows through two callbacks into WaitingOnNetwork, which shows a centered waiting
 * image and holds focus on the Z button while in full view. The script timer is a PActivity whose
 * step interval depends on the active view and is recomputed on each view change. Exceptions from
 * script handlers are caught, logged and raised as onError, and genericLauncher stores a launch
 * request and routes it to a browser, phone, tile download or email action, some of them behind a
 * confirmation dialog.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Util;


using ValsaVio;
using ValsaVio.Client;
using ValsaVio.Client.Network;
using ValsaVio.Client.Network.Manifest;
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Diagnostics;
using ValsaVio.Measurement;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	[ScriptExport]
	public abstract class Tile : Package
	{
		/// <summary>
		/// Defaults to split; the TileType setter accepts only split, full or subleased, and the
		/// fullCanvas setter reads this value to choose the canvas size.
		/// </summary>
		private TileType _tileType = TileType.split;
		/// <summary>
		/// Set to make OnViewChanged skip its next automatic focus choice; OnViewChanged clears it
		/// after skipping once.
		/// </summary>
		private bool _suppressFocus = false;

		internal ValsaVioControl _clientControl;
		private Canvas _activeCanvas;
		private Canvas _thumbCanvas;
		private Canvas _quarterCanvas;
		private Canvas _fullCanvas;
		private ArrayList _canvases;
		private FullNode _fullNode;
		/// <summary>
		/// Position of the tile inside its zone; quarterCanvas_onClick handles the values 1 to 4,
		/// and Location and WaitingOnNetwork pass it to the client control.
		/// </summary>
		private int _quartile;
		private ZoneNode _zoneNode;
		/// <summary>
		/// Changed only through WaitingOnNetwork, which keeps the wait image in step with it.
		/// </summary>
		private bool _waitingOnNetwork;
		/// <summary>
		/// Holds the wait image while it is attached; null otherwise, which is how
		/// ShowNetworkWaitDialog and HideNetworkWaitDialog tell whether it is showing.
		/// </summary>
		private Image _waitImage;
		private ClientEventHandler _quarterCanvas_onClick_Handler;
		internal PActivity _timerActivity;
		/// <summary>
		/// True once _timerActivity has been added to the root; startTimer defers the add when the
		/// step time is not positive, and OnViewChanged performs it later.
		/// </summary>
		private bool _timerActivityAdded;
		/// <summary>
		/// Kept so GetStepTime can recompute the rounded interval whenever the view changes.
		/// </summary>
		private int _requestedTimerMSecs;
		private string _searchEngineName;
		private string _searchEngineURL;
		private string _searchTerms;
		private string _button7Text;
		private bool _onLoadCalled;
		private string _tileDescriptionPath;
		/// <summary>
		/// Maps the sync tree ids read by LoadSyncTrees to SyncTree objects; null until
		/// LoadSyncTrees runs.
		/// </summary>
		internal Hashtable _syncTrees;
		private string _watchUrl;
		/// <summary>
		/// These _launch fields hold the last request accepted by genericLauncher; the dialog
		/// confirm handlers read _launchActionParameter after the user answers.
		/// </summary>
		private string _launchActionType;
		private string _launchActionParameter;
		private string _launchActionAdId;
		private string _launchActionArea;
		/// <summary>
		/// Set only through set_clickTrackingUrl; genericLauncher only writes it to the log.
		/// </summary>
		private string _launchClickTrackingUrl;

		/// <summary>
		/// Write-only; OnViewChanged consumes the flag.
		/// </summary>
		public bool SuppressFocus
		{
			set { _suppressFocus = value; }
		}

		[ScriptExport]
		public event ClientEventHandler onLoad;

		[ScriptExport]
		public event ClientEventHandler onUnload;

		[ScriptExport]
		public event ClientEventHandler onTick;

		[ScriptExport]
		public event ClientEventHandler onViewChanged;

		[ScriptExport]
		public event ClientEventHandler onError;

		[ScriptExport]
		public event ClientEventHandler onButton7Click;

		/// <summary>
		/// The three int arguments are seconds, converted to TimeSpans. The tree is wired to the
		/// wait callbacks, so its network start and completion toggle WaitingOnNetwork.
		/// </summary>
		[ScriptExport]
		public SyncTree createSyncTree(string url, IStorageNode node, int shelflife_active, int shelflife_inactive, int max_seconds_to_sync)
		{
			TimeSpan activeSpan = new TimeSpan(0, 0, 0, shelflife_active);
			TimeSpan inactiveSpan = new TimeSpan(0, 0, 0, shelflife_inactive);
			TimeSpan maxSyncSpan = new TimeSpan(0, 0, 0, max_seconds_to_sync);
			SyncTree syncTree = NodeSyncObjects.Factory.createRootSyncTree(this, url, node, activeSpan, inactiveSpan, maxSyncSpan, DateTime.MinValue, true);
			AddSyncTreeEventHandlers(syncTree);
			return syncTree;
		}

		/// <summary>
		/// Same as the overload above, but uses the NodeSyncObjects default shelf lives and maximum
		/// sync time.
		/// </summary>
		[ScriptExport]
		public SyncTree createSyncTree(string url, IStorageNode node)
		{
			SyncTree syncTree = NodeSyncObjects.Factory.createRootSyncTree(this, url, node,
				NodeSyncObjects.DEFAULT_TIME_SPAN_ACTIVE, NodeSyncObjects.DEFAULT_TIME_SPAN_INACTIVE,
				NodeSyncObjects.MAXIMUM_SYNC_TIME, DateTime.MinValue, true);
			AddSyncTreeEventHandlers(syncTree);
			return syncTree;
		}

		/// <summary>
		/// Rebuilds a sync tree from metadata stored on the node: the sync URL, the shelf lives in
		/// seconds, the last sync time and the atomic flag. Unlike createSyncTree, it attaches no
		/// wait callbacks, and it starts syncing only when syncEnabled is true.
		/// </summary>
		[ScriptExport]
		public SyncTree setSyncTree(IStorageNode node, bool syncEnabled)
		{
			string url = NodeSyncService.GetMetadata(Storage.GetNonVolatileReferenceFromNode(node as StorageNode), "sync");
			string shelflifeInactive = NodeSyncService.GetMetadata(Storage.GetNonVolatileReferenceFromNode(node as StorageNode), "shelflife_inactive");
			string shelflifeActive = NodeSyncService.GetMetadata(Storage.GetNonVolatileReferenceFromNode(node as StorageNode), "shelflife_active");
			string lastSyncTime = NodeSyncService.GetMetadata(Storage.GetNonVolatileReferenceFromNode(node as StorageNode), "lastsynctime");
			string atomic = NodeSyncService.GetMetadata(Storage.GetNonVolatileReferenceFromNode(node as StorageNode), "atomic");

			// These defaults apply when the shelf-life metadata is empty.
			TimeSpan activeSpan = NodeSyncObjects.DEFAULT_TIME_SPAN_ACTIVE;
			TimeSpan inactiveSpan = NodeSyncObjects.DEFAULT_TIME_SPAN_INACTIVE;
			TimeSpan initialDelay = TimeSpan.Zero;
			DateTime lastSync;
			bool isAtomic = true;

			if (shelflifeActive != string.Empty)
				activeSpan = new TimeSpan(0, 0, 0, int.Parse(shelflifeActive));
			if (shelflifeInactive != string.Empty)
				inactiveSpan = new TimeSpan(0, 0, 0, int.Parse(shelflifeInactive));

			// A node that has never synced records now as its last sync, so it waits a full
			// inactive span before its first sync.
			if (lastSyncTime == null || lastSyncTime == string.Empty)
			{
				initialDelay = inactiveSpan;
				NodeSyncService.SetMetadata(Storage.GetNonVolatileReferenceFromNode(node as StorageNode), "lastsynctime", DateTime.Now.ToString());
				lastSync = DateTime.Now;
			}
			else
			{
				lastSync = DateTime.Parse(lastSyncTime);
				// Waits whatever remains of the inactive span. With a 3600 s inactive shelf life
				// and a last sync 1000 s ago, the delay is 2600 s. A last sync older than the span
				// gives a negative delay.
				initialDelay = inactiveSpan - (DateTime.Now - lastSync);
			}

			// The atomic flag stays true when its metadata is missing or empty.
			if (atomic != null && atomic != string.Empty)
				isAtomic = bool.Parse(atomic);

			SyncTree syncTree = NodeSyncObjects.Factory.createRootSyncTree(this, url, node, activeSpan, inactiveSpan,
				initialDelay, NodeSyncObjects.MAXIMUM_SYNC_TIME, lastSync, isAtomic);

			LOG.INFO("SyncTree " + syncTree + " has an initial delay of: " + syncTree.InitialDelay);

			if (syncEnabled)
				syncTree.SyncNode();

			return syncTree;
		}

		/// <summary>
		/// Both success and failure end the wait state, so a request that fails still hides the
		/// waiting image.
		/// </summary>
		[ScriptExport]
		public WelretoXMLHttpRequest createXMLHttpRequest()
		{
			WelretoXMLHttpRequest request = new WelretoXMLHttpRequest(this);
			request.onStarted += new ClientEventHandler(NetworkCallStartedCallback);
			request.onSucceeded += new ClientEventHandler(NetworkCallCompletedCallback);
			request.onFailed += new ClientEventHandler(NetworkCallCompletedCallback);
			return request;
		}

		[ScriptExport]
		public StoreXMLParser createStoreXMLParser()
		{
			return new StoreXMLParser();
		}

		[ScriptExport]
		public string id
		{
			get { return Name; }
		}

		[ScriptExport]
		public TileType type
		{
			get { return _tileType; }
		}

		/// <summary>
		/// Always 0 here.
		/// </summary>
		[ScriptExport]
		public int platform
		{
			get { return 0; }
		}

		/// <summary>
		/// Text form of the client control's active view object.
		/// </summary>
		[ScriptExport]
		public string activeView
		{
			get { return clientControl.ActiveView.ToString(); }
		}

		/// <summary>
		/// There is no duplicate check; a canvas can be listed twice, and ArrayList.Remove in
		/// removeCanvas drops only its first occurrence.
		/// </summary>
		[ScriptExport]
		public void addCanvas(Canvas canvas)
		{
			_canvases.Add(canvas);
		}

		[ScriptExport]
		public void removeCanvas(Canvas canvas)
		{
			_canvases.Remove(canvas);
		}

		[ScriptExport]
		public void removeAllCanvases()
		{
			_canvases.Clear();
		}

		[ScriptExport]
		public int getNumCanvases()
		{
			return _canvases.Count;
		}

		/// <summary>
		/// An out-of-range index returns null instead of throwing.
		/// </summary>
		[ScriptExport]
		public Canvas getCanvas(int index)
		{
			if (index >= 0 && index < _canvases.Count)
				return _canvases[index] as Canvas;

			return null;
		}

		/// <summary>
		/// Matches canvas ids case-insensitively and returns the first match in insertion order, or
		/// null if none matches.
		/// </summary>
		[ScriptExport]
		public Canvas getCanvasById(string id)
		{
			string lowerId = id.ToLower();
			foreach (Canvas canvas in _canvases)
			{
				if (lowerId.Equals(canvas.id.ToLower()))
					return canvas;
			}
			return null;
		}

		[ScriptExport]
		public void showDetail(Canvas detailCanvas, Drawable sourceDrawable)
		{
			showDetail(detailCanvas, sourceDrawable, false, false);
		}

		/// <summary>
		/// A null detailCanvas is only logged and no view is pushed. Otherwise a DetailView is
		/// stacked above the current FullView, and hideDetail pops it.
		/// </summary>
		[ScriptExport]
		public void showDetail(Canvas detailCanvas, Drawable sourceDrawable, bool prevDetailExists, bool nextDetailExists)
		{
			CONSTRAINT.REQUIRE(clientControl.ActiveView is FullView, "Can't call showDetail() if not in Full View");

			if (detailCanvas == null)
				LOG.INFO("detailCanvas parameter to showDetail() must be non-null");
			else
				clientControl.PushView(new DetailView(clientControl, clientControl.ActiveView as FullView, detailCanvas, sourceDrawable, prevDetailExists, nextDetailExists));
		}

		[ScriptExport]
		public void hideDetail()
		{
			CONSTRAINT.REQUIRE(clientControl.ActiveView is DetailView, "Can't call hideDetail() if not in Detail View");
			clientControl.PopView();
		}

		[ScriptExport]
		public void showDialog(Canvas dialogCanvas)
		{
			CONSTRAINT.REQUIRE(clientControl.ActiveView is FullView || clientControl.ActiveView is DetailView,
				"Can't call showDialog() if not in Full or Detail View");
			showDialog(dialogCanvas, null, null);
		}

		/// <summary>
		/// The single-argument overload passes a null submitText and submitHandler here.
		/// hideDialog, or a submit handler such as LaunchBrowserDialogHandler, pops the view again.
		/// </summary>
		[ScriptExport]
		public void showDialog(Canvas dialogCanvas, string submitText, ClientEventHandler submitHandler)
		{
			CONSTRAINT.REQUIRE(clientControl.ActiveView is FullView || clientControl.ActiveView is DetailView,
				"Can't call showDialog() if not in Full or Detail View");
			clientControl.PushView(new DialogView(clientControl, dialogCanvas, submitText, submitHandler));
		}

		[ScriptExport]
		public void hideDialog()
		{
			CONSTRAINT.REQUIRE(clientControl.ActiveView is DialogView, "Can't call hideDialog() if not in Dialog View");
			clientControl.PopView();
		}

		/// <summary>
		/// A null assignment is logged and ignored, keeping the previous canvas. Child nodes are
		/// made unpickable, and the size comes from the client control's thumb dimensions.
		/// </summary>
		[ScriptExport]
		public Canvas thumbCanvas
		{
			get { return _thumbCanvas; }
			set
			{
				if (value == null)
				{
					LOG.INFO("Can't set tile.thumbCanvas to null");
					return;
				}

				_thumbCanvas = value;
				if (_thumbCanvas != null)
				{
					_thumbCanvas.ChildrenPickable = false;
					_thumbCanvas.Width = (float)clientControl.ThumbCanvasWidth;
					_thumbCanvas.Height = (float)clientControl.ThumbCanvasHeight;
					_thumbCanvas.type = CanvasType.thumb;
				}
			}
		}

		[ScriptExport]
		public Canvas quarterCanvas
		{
			get { return _quarterCanvas; }
			set
			{
				if (value == null)
				{
					LOG.INFO("Can't set tile.quarterCanvas to null");
					return;
				}

				// Detaches the click handler from the previous canvas so it no longer opens this
				// tile's full view.
				if (_quarterCanvas != null)
				{
					_quarterCanvas.onClick -= _quarterCanvas_onClick_Handler;
					_quarterCanvas_onClick_Handler = null;
				}

				_quarterCanvas = value;
				if (_quarterCanvas != null)
				{
					_quarterCanvas.ChildrenPickable = false;
					_quarterCanvas.Width = (float)clientControl.QuarterCanvasWidth;
					_quarterCanvas.Height = (float)clientControl.QuarterCanvasHeight;
					_quarterCanvas.type = CanvasType.quarter;
					// The delegate is stored so that exactly this delegate can be removed when the
					// canvas is replaced.
					_quarterCanvas_onClick_Handler = new ClientEventHandler(quarterCanvas_onClick);
					_quarterCanvas.onClick += _quarterCanvas_onClick_Handler;
				}
			}
		}

		[ScriptExport]
		public Canvas fullCanvas
		{
			get { return _fullCanvas; }
			set
			{
				if (value == null)
				{
					LOG.INFO("Can't set tile.fullCanvas to null");
					return;
				}

				_fullCanvas = value;
				if (_fullCanvas != null)
				{
					// The full canvas is square: full tiles use the full height, and split and
					// subleased tiles use the split height, so TileType must be set before this
					// canvas is assigned.
					float size = (TileType == TileType.full) ? clientControl.FullCanvasHeight : clientControl.FullCanvasSplitHeight;
					_fullCanvas.Width = size;
					_fullCanvas.Height = size;
					_fullCanvas.type = CanvasType.full;
				}

				// Refreshes an existing full node; before FullNode is set, only the field changes.
				if (FullNode != null)
					FullNode.SetFullCanvas(this);
			}
		}

		[ScriptExport]
		public Canvas activeCanvas
		{
			get { return _activeCanvas; }
		}

		[ScriptExport]
		public void startTimer(int msecs, bool repeat)
		{
			_requestedTimerMSecs = msecs;
			int stepTime = GetStepTime();
			// A duration of -1 keeps the activity running. A one-shot timer gets a duration one
			// less than the step, which ends it before a second step. The start time is now plus
			// msecs, so the first tick waits the requested delay.
			long duration = repeat ? -1 : stepTime - 1;
			long startTime = PUtil.CurrentTimeMillis + msecs;

			// Replacing a timer terminates the old activity, so the tile keeps a single OnTick
			// source.
			if (_timerActivity != null)
				stopTimer();

			_timerActivity = new PActivity(duration, stepTime, startTime);
			// A non-positive step time (view belongs to another tile, or a 0 ms request) leaves
			// the activity created but not added to the root until OnViewChanged gives it a
			// positive StepInterval.
			_timerActivityAdded = stepTime > 0;
			if (_timerActivityAdded)
				clientControl.Root.AddActivity(_timerActivity);
			_timerActivity.ActivityStepped += new ActivitySteppedDelegate(OnTick);
		}

		[ScriptExport]
		public void stopTimer()
		{
			if (_timerActivity != null)
			{
				// Terminates without the finishing step, then detaches OnTick; removing a freshly
				// built delegate works because delegate equality compares the target and the
				// method.
				_timerActivity.Terminate(TerminationBehavior.TerminateWithoutFinishing);
				_timerActivity.ActivityStepped -= new ActivitySteppedDelegate(OnTick);
				_timerActivity = null;
			}
		}

		[ScriptExport]
		public string searchEngineName
		{
			get { return _searchEngineName; }
			set { _searchEngineName = value; }
		}

		[ScriptExport]
		public string searchEngineURL
		{
			get { return _searchEngineURL; }
			set { _searchEngineURL = value; }
		}

		[ScriptExport]
		public string searchExtraTerms
		{
			get { return _searchTerms; }
			set { _searchTerms = value; }
		}

		[ScriptExport]
		public string button7Text
		{
			get { return _button7Text; }
			set { _button7Text = value; }
		}

		/// <summary>
		/// Writes the same tile-prefixed line to both debug output and the log.
		/// </summary>
		public void Trace(string message)
		{
			string line = string.Format("TILE[{0}]: {1}", Name, message);
			System.Diagnostics.Debug.WriteLine(line);
			LOG.INFO(line);
		}

		[ScriptExport]
		public string encodeURI(string url)
		{
			return Network.Network.UrlEncode(url);
		}

		[ScriptExport]
		public string decodeURI(string url)
		{
			return Network.Network.UrlDecode(url);
		}

		public void set_clickTrackingUrl(string s)
		{
			_launchClickTrackingUrl = s;
		}

		public string watchUrl
		{
			get { return _watchUrl; }
			set { _watchUrl = value; }
		}
		
		/// <summary>
		/// Only _canvases is created here; the canvas slots, zone node and full node stay null
		/// until assigned.
		/// </summary>
		internal Tile(ValsaVioControl clientControl, string id, StorageNode store) : base(id, store)
		{
			_clientControl = clientControl;
			_canvases = new ArrayList();

		}

		internal ValsaVioControl clientControl
		{
			get { return _clientControl; }
		}

		internal virtual void Initialize()
		{
		}

		/// <summary>
		/// Grid reference of a Tile on a Canvas in the Zoom Space, e.g., A1 or F4.
		/// </summary>
		internal string Location
		{
			get 
			{
				if (_zoneNode == null)
					return "";

				// Converts zone and quartile to a 1-based tile number, then to a cell on a grid
				// twice as wide as the zone column count. With 3 zone columns and tile 8, numCols
				// is 6, posX 1 and posY 1, giving B2. The result is empty when the tile has no
				// zone.
				int tileNum = ClientUtil.GetTileNumFromPos(
					clientControl, _zoneNode.ZoneNum, _quartile);

				int numCols = clientControl.ZoomSpaceZoneCols * 2;
				int posX = (tileNum - 1) % numCols;
				int posY = (tileNum - 1) / numCols;

				// The letter string limits the grid to 12 columns.
				char xVal = "ABCDEFGHIJKL".ToCharArray()[posX];
				string yVal = (posY + 1).ToString();

				return xVal.ToString() + yVal;
			}
		}

		internal string TileDescriptionPath
		{
			get { return _tileDescriptionPath; }
			set { _tileDescriptionPath = value; }
		}

		internal int Quartile
		{
			get { return _quartile; }
			set { _quartile = value; }
		}
		
		internal ZoneNode ZoneNode
		{
			get { return _zoneNode; }
			set { _zoneNode = value; }
		}
		
		/// <summary>
		/// Ticks reach the script only after OnLoad has run and while a canvas is active. Script
		/// exceptions are logged and raised as onError rather than propagated into the activity.
		/// </summary>
		private void OnTick(PActivity activity)
		{
			if (onTick != null && activeCanvas != null && OnLoadCalled) {
				try {
					onTick(new ClientEventArgs(this));
				}
				catch (Exception e) {
					LogTileException(e, "onTick");
				}
			}
		}

		/// <summary>
		/// Picks focus in this order: the Z button while waiting on network; otherwise one skip if
		/// suppressed; then the active canvas's upper default focus, its lower default focus, and
		/// finally the Z button. It needs an active canvas unless the tile is waiting or
		/// suppressed.
		/// </summary>
		internal void OnViewChanged()
		{
			// always show wait dialog if tile still waiting on network
			if (WaitingOnNetwork)
				_fullNode.Focus = _fullNode.ZButton;
			else if (_suppressFocus)
				_suppressFocus = false;
			else if (activeCanvas.GetDefaultUpperFocus() != null)
				_fullNode.Focus = activeCanvas.GetDefaultUpperFocus();
			else if (activeCanvas.GetDefaultLowerFocus() != null)
				_fullNode.Focus = activeCanvas.GetDefaultLowerFocus();
			else
				_fullNode.Focus = _fullNode.ZButton;

			if (onViewChanged != null) {
				try {
					onViewChanged(new ClientEventArgs(this));				
				}
				catch (Exception e) {
					LogTileException(e, "onViewChanged");				
				}
			}
			
			// The timer interval depends on the view, so it is recomputed here; an activity
			// deferred by startTimer is added once the new view yields a positive interval.
			if (_timerActivity != null)
			{
				_timerActivity.StepInterval = GetStepTime();
				if (!_timerActivityAdded && _timerActivity.StepInterval > 0)
				{
					clientControl.Root.AddActivity(_timerActivity);
					_timerActivityAdded = true;
				}
			}
		}

		/// <summary>
		/// Rounds the requested interval up to a coarser grid for wider views. For 1500 ms it
		/// returns 60000 in zoom space or progress view, 3000 in this tile's zone view, and 1518
		/// (46 × 33) in this tile's full or detail view. It returns -1 for a view belonging
		/// elsewhere, and a 0 ms request yields 0.
		/// </summary>
		private int GetStepTime()
		{
			View view = clientControl.ActiveView;
			if (view is ZoomSpaceView || view is ProgressView) {
				// round to nearest minute for ZoomOut/Progress View
				return (int)(Math.Ceiling(_requestedTimerMSecs / 60000.0f) * 60000);
			} else if(view is ZoneView) {
				ZoneView zoneView = view as ZoneView;
				if (zoneView.zoneNode == _zoneNode) {
					// round to nearest 3 seconds for Zone View
					return (int)(Math.Ceiling(_requestedTimerMSecs / 3000.0f) * 3000);
				} else {
					// this is not our zone view
					return -1;
				}
			} else {
				bool matchesOurTile = false;
				if (view is FullView) {
					// A full or detail view counts as this tile's when its canvas belongs to this
					// tile.
					matchesOurTile = (view as FullView).fullNode.FullCanvas.tile == this;
				} else if (view is DetailView) {
					matchesOurTile = (view as DetailView).detailCanvas.tile == this;
				}
				if (matchesOurTile) {
					// round to nearest 33 ms for Full or Detail View
					return (int)(Math.Ceiling(_requestedTimerMSecs / 33.0f) * 33);
				} else {
					return -1;
				}			
			}
		}

		internal TileType TileType
		{
			get { return _tileType; }
			set
			{
				CONSTRAINT.REQUIRE(value == TileType.split || value == TileType.full || value == TileType.subleased,
					"Invalid TileType: " + value);
					
				_tileType = value;
			}
		}		

		internal void SetActiveCanvas(Canvas canvas)
		{
			_activeCanvas = canvas;
		}

		internal FullNode FullNode
		{
			get { return _fullNode; }
			set
			{
				// Attaches the full node's handlers to every sync tree already loaded, so
				// LoadSyncTrees must run before this is set for those trees to be wired. A null
				// value throws.
				_fullNode = value;
				if (_fullNode != null)
				{
					if (_syncTrees != null)
					{
						foreach (string syncTreeKey in _syncTrees.Keys)
							_fullNode.AddEventHandlers2SyncTree(_syncTrees[syncTreeKey] as SyncTree);
					}
				}
				else
					throw new Exception("[Tile] Full node can't be null.");
			}
		}

		internal int SyncTreeCount
		{
			get
			{
				// Zero before LoadSyncTrees creates the table.
				if (_syncTrees == null)
					return 0;
				
				return _syncTrees.Keys.Count;
			}
		}

		internal bool OnLoadCalled
		{
			get { return _onLoadCalled; }
			set { _onLoadCalled = value; }
		}

		/// <summary>
		/// OnLoadCalled is set even when the script's onLoad throws, so ticks are delivered
		/// regardless.
		/// </summary>
		internal void OnLoad()
		{
			if (onLoad != null)
			{
				try
				{
					onLoad(new ClientEventArgs(this));
				}
				catch (Exception e)
				{
					LogTileException(e, "onLoad");					
				}
			}
			
			OnLoadCalled = true;
		}

		/// <summary>
		/// Stops the timer first so no further ticks are scheduled, then deactivates the active
		/// canvas before raising onUnload.
		/// </summary>
		internal void OnUnload()
		{
			stopTimer();

			if (activeCanvas != null)
				activeCanvas.OnDeactivate();						
		
			if (onUnload != null) {
				try {
					onUnload(new ClientEventArgs(this));
				}
				catch (Exception e) {
					LogTileException(e, "onUnload");			
				}
			}
		}
		
		internal void OnButton7Click()
		{
			if (onButton7Click != null)
			{
				try
				{
					onButton7Click(new ClientEventArgs(this));
				}
				catch(Exception e)
				{
					LogTileException(e, "onButton7Click");
				}
			}
		}		

		/// <summary>
		/// Disposes the three fixed canvases; canvases added through addCanvas are not disposed
		/// here.
		/// </summary>
		internal void Dispose()
		{
			_fullCanvas.Dispose();
			_quarterCanvas.Dispose();
			_thumbCanvas.Dispose();
		}
		
		internal bool WaitingOnNetwork
		{
			get
			{
				return _waitingOnNetwork;
			}
			
			// Acts only on a change, so repeated starts or completions do not stack. The image is
			// shown or hidden before the field changes, and the client control is told the zone
			// number and quartile.
			set
			{
				if (value != _waitingOnNetwork)
				{
					if (value == true)
						ShowNetworkWaitDialog();
					else
						HideNetworkWaitDialog();
						
					_waitingOnNetwork = value;
					
					clientControl.UpdateWaitingOnNetworkImpl(_zoneNode.ZoneNum, _quartile, value);
				}
			}
		}
		
		/// <summary>
		/// Does nothing outside full view; EnteredFull calls it again when full view is entered
		/// while the tile is still waiting.
		/// </summary>
		private void ShowNetworkWaitDialog()
		{
			if (!(clientControl.ActiveView is FullView))
				return;
				
			// disable this if we are already showing it
			if (_waitImage != null)
				return;

			FullNode fullNode = _fullNode;
		
			// reset pan
			fullNode.PanCanvas(fullNode.FullCanvas, -(fullNode.CurrentVerticalPan), false);
		
			// prevent access to buttons while dialog showing
			clientControl.FocusPriority = 2;
			// Raising both the control's and the Z button's priority to 2 keeps focus on the Z
			// button; HideNetworkWaitDialog restores both to 1.
			fullNode.ZButton.FocusPriority = 2;
			fullNode.ZButton.requestFocus();		
		
			// create image
			_waitImage = new Image(ValsaVioControl.Store, "/UI/Common/Network-Waiting");
			float imageWidth = _waitImage.width;
			float imageHeight = _waitImage.height;
			// Centers the image in the full canvas's available area: with 240 by 200 available and
			// a 64 by 32 image, the top-left is 88, 84.
			_waitImage.SetBounds((fullCanvas.availableWidth / 2) - (imageWidth / 2), (fullCanvas.availableHeight / 2) - (imageHeight / 2), imageWidth, imageHeight);
			
			// Added to the canvas's parent rather than the canvas itself, so the canvas's own
			// children are unchanged.
			fullCanvas.Parent.AddChild(_waitImage);			
		}
		
		/// <summary>
		/// Does nothing unless the image is showing; afterwards, focus returns to the Z button at
		/// priority 1.
		/// </summary>
		private void HideNetworkWaitDialog()
		{
			if (_waitImage != null)
			{
				_waitImage.RemoveFromParent();
				_waitImage = null;
				
				clientControl.FocusPriority = 1;
				_fullNode.ZButton.FocusPriority = 1;
				_fullNode.Focus = _fullNode.ZButton;
			}
		}
		
		internal void EnteredFull()
		{
			if (_waitingOnNetwork)			
				ShowNetworkWaitDialog();
		}
		
		/// <summary>
		/// Removes the image on leaving full view while the wait state stays set, so EnteredFull
		/// can show it again.
		/// </summary>
		internal void LeavingFull()
		{
			if (_waitingOnNetwork)			
				HideNetworkWaitDialog();
		}
		
		private void zButton_onClick(ClientEventArgs e)
		{
			clientControl.PopView();
		}
		
		/// <summary>
		/// Raises onError before logging a message that names the tile and the context.
		/// </summary>
		internal void LogTileError(string context)
		{
			OnError();
			
			StringBuilder sb = new StringBuilder();
			sb.Append("Error in tile \"");
			sb.Append(Name);
			sb.Append("\", context=");
			sb.Append(context);
			sb.Append(".");
				
			LOG.INFO(sb.ToString());
		}
		
		/// <summary>
		/// Raises onError first; script runtime exceptions then get the detailed report, and other
		/// exceptions are logged with their full text.
		/// </summary>
		internal void LogTileException(Exception e, string context)
		{
			OnError();
			if (e is ScriptingRuntimeException)
			{
				ScriptingRuntimeException sre = (ScriptingRuntimeException)e;
				ReportRuntimeException(sre, context);
			} else {
				StringBuilder sb = new StringBuilder();
				sb.Append("Exception thrown in ");
				sb.Append("in tile \"");
				sb.Append(Name);
				sb.Append("\", context=");
				sb.Append(context);
				sb.Append(".  Details: ");
				sb.Append(e.ToString());			
					
				LOG.INFO(sb.ToString());			
			}
		}

        internal static void ReportRuntimeException(ScriptingRuntimeException exception, String context)
        {
            LOG.WARN(exception, "*** ScriptingRuntime exception caught");
            LOG.WARN(exception, "*** Context: " + context);
            // The source file and line are reported only when the runtime recorded a nonzero line
            // number.
            if (exception.state.lineNumber != 0)
            {
                LOG.WARN(exception, "*** Source file: " + exception.state.sourceFile);
                LOG.WARN(exception, "*** Line number: " + exception.state.lineNumber);
            }
            LOG.WARN(exception, exception.Message);
            LOG.WARN(exception, "See log from desktop run for more information.");
        }		
		
		/// <summary>
		/// Clicks that end a drag are ignored. Quartiles 1 to 4 select buttons 1, 3, 7 and 9 in the
		/// zone view (any other value selects -1), and then a full view for this tile is pushed
		/// over the current zone view.
		/// </summary>
		private void quarterCanvas_onClick(ClientEventArgs e)
		{
			// check we aren't dragging
			if (_zoneNode.ZonePaneListener.Dragging)
				return;
				
			// hilight tile in zone view
			int activeButton = -1;
			switch (_quartile) {
				case 1:
					activeButton = 1;
					break;
				
				case 2:
					activeButton = 3;
					break;
					
				case 3:
					activeButton = 7;
					break;
					
				case 4:
					activeButton = 9;
					break;
			}
			
			_zoneNode.ZoneView.SetActiveButtonNum(activeButton);
		
			// show tileview
			clientControl.PushView(new FullView(clientControl, clientControl.ActiveView as ZoneView, this.FullNode));
		}
		
		/// <summary>
		/// For a SyncTree sender, this unsubscribes from later network starts, so only its first
		/// start raises the wait state; request objects keep their handlers.
		/// </summary>
		private void NetworkCallStartedCallback(ClientEventArgs args)
		{
			WaitingOnNetwork = true;
			
			//disconnect this handler (for SyncTree)
			SyncTree syncTree = args.sender as SyncTree;
			if (syncTree != null)
				syncTree.onNetworkStart -= new ClientEventHandler(NetworkCallStartedCallback);
		}
		
		/// <summary>
		/// Clears the wait state; a SyncTree sender also loses both completion handlers, matching
		/// the start handler removed above.
		/// </summary>
		private void NetworkCallCompletedCallback(ClientEventArgs args)
		{
			WaitingOnNetwork = false;
			
			//disconnect this handler (for SyncTree)
			SyncTree syncTree = args.sender as SyncTree;
			if (syncTree != null)
				RemoveSyncTreeCompletedEventHandlers(syncTree);
		}

		/// <summary>
		/// Exceptions thrown by the script's error handler are logged and swallowed rather than
		/// passed to LogTileException, so error reporting cannot recurse.
		/// </summary>
		private void OnError()
		{
			if (onError != null) {
				try{
					onError(new ClientEventArgs(this));

				}
				catch(Exception e3) {
					StringBuilder sb = new StringBuilder();
					sb.Append("Exception thrown in ");
					sb.Append("in tile \"");
					sb.Append(Name);
					sb.Append("\" error handler");
					sb.Append(".  Details: ");
					sb.Append(e3.ToString());			
					
					LOG.INFO(sb.ToString());
				}
			}			
		}
		
		/// <summary>
		/// A missing ad id or area becomes UNKNOWN, and a null parameter or type throws. The type
		/// is lower-cased and checked against the four AdServer action types; anything else is
		/// logged and dropped. Accepted values go into the _launch fields because the confirmation
		/// dialogs act on them later. Browser and tile actions are recorded with Metrics. A browser
		/// action for an UNKNOWN ad shows a confirmation dialog, while a known ad opens directly.
		/// Tile ids are upper-cased, and phone actions always ask first.
		/// </summary>
		internal void genericLauncher(string adId, string area, string actionParameter, string actionType){

			if (adId == null || adId.Length <= 0) adId = "UNKNOWN";
			if (area == null || area.Length <= 0) area = "UNKNOWN";
			if (actionParameter == null) throw new ArgumentNullException ("actionParameter");
			if (actionType == null) throw new ArgumentNullException ("actionType");	

			actionType = actionType.ToLower ();
			if (!actionType.Equals (AdServer.ActionTypes.BROWSER) &&
				!actionType.Equals (AdServer.ActionTypes.EMAIL) &&
				!actionType.Equals (AdServer.ActionTypes.PHONE) &&
				!actionType.Equals (AdServer.ActionTypes.TILE)){
				LOG.INFO ("genericLauncher called with an invalid ActionType: " + actionType);
				return;
			}

			_launchActionType = actionType;
			_launchActionAdId = adId;
			_launchActionArea = area;
			_launchActionParameter = actionParameter;
			LOG.INFO (string.Format ("[TileContext] genericLauncher called with: [ area : action type : action parameter : action tracking url ]: [ {0} : {1} : {2} : {3} ]",
				_launchActionArea, _launchActionType, _launchActionParameter, _launchClickTrackingUrl));
			
			if (_launchActionType == AdServer.ActionTypes.BROWSER){
				Metrics.CreateGenericAction (this.id, this.Instance,
										_launchActionAdId, _launchActionArea,
										_launchActionType, _launchActionParameter,
										_launchActionParameter);
				if (adId.Equals("UNKNOWN"))
					showLaunchBrowserDialog ();
				else 
					launchBrowser ();
			}
			else if (_launchActionType == AdServer.ActionTypes.TILE){
				_launchActionParameter = _launchActionParameter.ToUpper();
				Metrics.CreateGenericAction (this.id, this.Instance,
											 _launchActionAdId, _launchActionArea,
											 _launchActionType, _launchActionParameter,
											 _launchActionParameter);
				launchTileDownload();
			}
			else if (_launchActionType == AdServer.ActionTypes.PHONE)
				showLaunchPhoneDialerDialog ();
			else if (_launchActionType == AdServer.ActionTypes.EMAIL)
				launchEmailClient ();			
		}

		private void launchEmailClient ()
		{
		}
		private void launchPhoneDialer (){
			ClientUtil.DialPhone (_launchActionParameter);
		}

		private void launchBrowser ()
		{
			ClientUtil.LaunchBrowser (_launchActionParameter);
		}

		/// <summary>
		/// Download failures are logged as warnings and not rethrown.
		/// </summary>
		private void launchTileDownload ()
		{
			try {
				clientControl.SendTileToMyInbox (_launchActionParameter);
			} catch (Exception e) {
				LOG.WARN (e, "[TileContext] Failed to launchTileDownload for tile: " + _launchActionParameter);
			}			
		}
			
		/// <summary>
		/// Shows a dialog whose Go to site button pops the dialog and then opens the stored URL.
		/// </summary>
		internal void showLaunchBrowserDialog ()
		{
			Canvas dialogCanvas = CreateBrowserHandoffCanvas (_launchActionParameter);
			Hashtable layoutOptions = new Hashtable ();
			layoutOptions ["horizontal-align"] = "center";			
			dialogCanvas.setLayout (Layout.vertical, layoutOptions);
			showDialog (dialogCanvas, "Go to site", new ClientEventHandler (LaunchBrowserDialogHandler));
		}

		/// <summary>
		/// Names the destination host when the URL parses and its host is non-empty and lacks the
		/// ad-server suffix checked below; such hosts get generic wording instead. A null or
		/// unparsable URL adds no destination text at all.
		/// </summary>
		private Canvas CreateBrowserHandoffCanvas (String url)
		{
			Canvas c = new Canvas (this, "LaunchBrowser.Confirm");

			String host = string.Empty;
			try{
				Uri uri = new Uri(url);
				if (uri.Host != null && !uri.Host.Equals("") && !uri.Host.EndsWith("mophap.adbureau.net"))
					host = String.Format(" to go to {0}", uri.Host);
				else
					host = " to go to an external site";
			}catch (ArgumentNullException e){}
            catch (UriFormatException e) { }
			Text text = new Text ("You are leaving the Welreto experience" + host);
			
			text.textColor = new Color (255, 255, 255);
			text.textAlignment = TextAlignment.center;
			text.width = 200.0f;			
			c.AppendChildImpl (text);
			return c;
		}
		
		private void LaunchBrowserDialogHandler (ClientEventArgs args)
		{
			clientControl.PopView ();
			launchBrowser ();
		}
		
		/// <summary>
		/// Shows a dialog that quotes the stored number; its Dial phone button pops the dialog and
		/// then dials.
		/// </summary>
		private void showLaunchPhoneDialerDialog ()
		{
			Canvas dialogCanvas = CreatePhoneDialerHandoffCanvas (_launchActionParameter);
			Hashtable layoutOptions = new Hashtable ();
			layoutOptions ["horizontal-align"] = "center";
			dialogCanvas.setLayout (Layout.vertical, layoutOptions);
			showDialog (dialogCanvas, "Dial phone", new ClientEventHandler (LaunchPhoneDialerDialogHandler));			
		}

		private Canvas CreatePhoneDialerHandoffCanvas (String number)
		{
			Canvas c = new Canvas (this, "LaunchPhoneDialer.Confirm");
			Text text = new Text ("You are leaving the Welreto experience to call " + number);
			text.textColor = new Color (255, 255, 255);
			text.textAlignment = TextAlignment.center;
			text.width = 200.0f;			
			c.AppendChildImpl (text);
			return c;
		}
		
		private void LaunchPhoneDialerDialogHandler (ClientEventArgs args)
		{
			clientControl.PopView ();
			launchPhoneDialer ();			
		}

		/// <summary>
		/// True when the store has a key at path.
		/// </summary>
		internal bool DebugCheckStorePath(IStorageNode store, string path)
		{
			StorageNode ourStore = store as StorageNode;
			
			return ((ourStore.FindKey(path) != null));
		}
		
		internal void TileWarnIf(bool condition, string message)
		{
			if (condition)
				Trace(message);
		}	

		/// <summary>
		/// Each child of the tilespace's syncTrees node carries storePath and id metadata. The tree
		/// is rebuilt from the store node at store/ plus that path through setSyncTree without
		/// starting a sync, and is keyed by id; a repeated id makes Hashtable.Add throw.
		/// StartSyncTrees starts the trees later.
		/// </summary>
		internal void LoadSyncTrees()
		{
			if (_syncTrees == null)
				_syncTrees = new Hashtable();						

			IStorageNode syncTreesNode = ClientStore.OpenTilespace(Name).createNode("syncTrees");
			IStorageNode child;
			IStorageProvider childProvider, childNodeMetadata;
			IStorageNode syncTreeStore;
					
			foreach (string childKey in syncTreesNode.childrenKeys)
			{ 
				child = syncTreesNode.createNode(childKey); 
				childProvider = Storage.GetNonVolatileReferenceFromNode(child as StorageNode); 
				childNodeMetadata = childProvider.OpenNodeMetadata();
				
				string syncTreeStorePath = childNodeMetadata["storePath"].ToString();
				string syncTreeID = childNodeMetadata["id"].ToString();
		
				syncTreeStore = ClientStore.OpenTilespace(Name).createNode("store/"+syncTreeStorePath);
				SyncTree st = setSyncTree(syncTreeStore, false); 
				_syncTrees.Add(syncTreeID, st);
			}
			
			LOG.INFO(Name + ": has " + _syncTrees.Count + " syncTrees"); 
		}
		
		/// <summary>
		/// Returns null for an unknown id.
		/// </summary>
		internal SyncTree GetSyncTreeById(string id)
		{
			if (_syncTrees.ContainsKey(id))
				return _syncTrees[id] as SyncTree;

			return null;
		}

		/// <summary>
		/// Starts every loaded tree, each built with the initial delay computed in setSyncTree;
		/// does nothing before LoadSyncTrees.
		/// </summary>
		internal void StartSyncTrees(bool loading)
		{
			if (_syncTrees != null)
			{
				SyncTree st;
				foreach (DictionaryEntry d in _syncTrees)
				{
					st = (SyncTree)d.Value;
					LOG.INFO(Name + " has SyncTree " + st + " with a delay of: " + st.InitialDelay);	
					st.SyncNode();
				}
			}
		}	

		/// <summary>
		/// Used only by createSyncTree; trees built by setSyncTree are not wired to the wait state
		/// here.
		/// </summary>
		private void AddSyncTreeEventHandlers(SyncTree syncTree)
		{
			syncTree.onNetworkStart += new ClientEventHandler(NetworkCallStartedCallback);
			syncTree.onSucceeded += new ClientEventHandler(NetworkCallCompletedCallback);
			syncTree.onFailed += new ClientEventHandler(NetworkCallCompletedCallback);
		}

		/// <summary>
		/// The start handler is removed separately, in NetworkCallStartedCallback.
		/// </summary>
		private void RemoveSyncTreeCompletedEventHandlers(SyncTree syncTree)
		{
			syncTree.onSucceeded -= new ClientEventHandler(NetworkCallCompletedCallback);
			syncTree.onFailed -= new ClientEventHandler(NetworkCallCompletedCallback);
		}
	}
}
