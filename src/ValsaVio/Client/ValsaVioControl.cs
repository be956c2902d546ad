/*
 * Hosts the whole tile client UI on one Piccolo canvas. It builds a scene graph of zoom-space,
 * zone, full and zero-menu layers from layout settings in the store, and keeps a stack of views;
 * the top view receives key input. It drives startup: terms and login first, then background tile
 * loading, per-tile initialization, an ad sync on first run, and completion. Each step is queued
 * as a UIWorkTask, and the shared _LoadingState array and _currentLoadingState field record
 * progress. Input that arrives while a view transition runs goes into _eventQueue and is replayed
 * once InTransition turns false. Nested helper classes handle tile sending and tile and metadata
 * downloads; they hand each network result back by queuing a work task.
 */
namespace ValsaVio.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using GARREREN.LORRILIO.PocketPiccolo;
    using GARREREN.LORRILIO.PocketPiccolo.Activities;
    using GARREREN.LORRILIO.PocketPiccolo.Events;
    using GARREREN.LORRILIO.PocketPiccolo.Util;
    using ValsaVio.Client;
    using ValsaVio.Client.Network;
    using ValsaVio.Client.AdServer;
    using ValsaVio.Client.WrappedTypes;
    using ValsaVio.Common.ScriptingRuntime;
    using ValsaVio.Diagnostics;
    using ValsaVio.Measurement;
    using ValsaVio.SelfUpgrade;
    using Microsoft.WindowsMobile.PocketOutlook;
    using DialogResult = System.Windows.Forms.DialogResult;
    using Runtime = ValsaVio.Common.ScriptingRuntime.Runtime;
    using Microsoft.WindowsMobile.Forms;


    public partial class ValsaVioControl : PCanvas
    {
        //
        // Fields 
        //
        private static Boolean captureHardwareKeys = false;
        /// <summary>
        /// Static so IsExiting can be read without a control instance; Exit is the only code here
        /// that sets it, and it never goes back to false.
        /// </summary>
        private static Boolean _exiting = false;
        /// <summary>
        /// Imported from gx.dll by ordinal; the CaptureHardwareKeys setter calls it when capture
        /// turns on, and only on Pocket PC.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gx.dll", EntryPoint="#9")]
        private static extern int GXOpenInput();
        [System.Runtime.InteropServices.DllImport("gx.dll", EntryPoint="#3")]
        private static extern int GXCloseInput();
        /// <summary>
        /// Win32 keybd_event from coredll, used to put a synthesized key press or release into the
        /// system input stream.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("coredll.dll", EntryPoint="keybd_event", SetLastError=true)]
        private static extern void keybd_event (byte bVk, byte bScan, int dwFlags, int dwExtraInfo);
        /// <summary>
        /// The setter returns early when the value is unchanged, so GXOpenInput and GXCloseInput
        /// stay paired; on platforms other than Pocket PC only the flag changes.
        /// </summary>
        public static Boolean CaptureHardwareKeys {
            get { return captureHardwareKeys; }
            set {
                if (captureHardwareKeys != value) {
                    captureHardwareKeys = value;
                    if (PlatformDetector.Platform == Platform.PocketPC) {
                        if (captureHardwareKeys) {
                            GXOpenInput();
                        } else {
                            GXCloseInput();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Flag values for keybd_event: 0 sends a key press with no extra flags, and 2 is the
        /// key-up flag.
        /// </summary>
        private const int KEYEVENTF_KEYDOWN = 0;
        private const int KEYEVENTF_KEYUP = 2;
        /// <summary>
        /// For keys accepted by IsHardwareKey, capture is released, the release event is sent, and
        /// capture is set on again; capture ends up on even if it was off before the call. It
        /// returns false and sends nothing for any other key.
        /// </summary>
        public static Boolean FireHardwareKeyUp (Keys key) {
            if (IsHardwareKey(key)) {
                CaptureHardwareKeys = false;
                keybd_event((byte)key, 0, KEYEVENTF_KEYUP, 0);
                CaptureHardwareKeys = true;
                return true;
            } else
                return false;
        }
        /// <summary>
        /// Same as FireHardwareKeyUp but sends a key press; OnKeyDown uses the true result to keep
        /// the key away from ProcessKey.
        /// </summary>
        public static Boolean FireHardwareKeyDown (Keys key) {
            if (IsHardwareKey(key)) {
                CaptureHardwareKeys = false;
                keybd_event((byte)key, 0, KEYEVENTF_KEYDOWN, 0);
                CaptureHardwareKeys = true;
                return true;
            } else
                return false;
        }
        /// <summary>
        /// Accepts Keys.LWin, F3, F4 and the raw code 194; every other key code returns false.
        /// </summary>
        protected static Boolean IsHardwareKey(Keys key) {
            switch ((int)key) {
                case (int)Keys.LWin:
                case (int)Keys.F3:
                case (int)Keys.F4:
                case 194:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Returned and set through FocusPriority; starts at 1.
        /// </summary>
        private int _focusPriority = 1;
        private ScreenResolutions _screenResolution;
        /// <summary>
        /// Stack of View objects whose top is ActiveView; Initialize pushes a ZoomSpaceView first,
        /// and PopView refuses to go below two entries, so that view stays at the bottom.
        /// </summary>
        private Stack _views;
        /// <summary>
        /// The three node arrays are indexed from 1 and leave slot 0 empty: zoom-space and zone
        /// nodes have zones+1 slots, full nodes have _numTiles+1 slots.
        /// </summary>
        private ZoomSpaceNode[] _zoomSpaceNodes;
        private ZoneNode[] _zoneNodes;
        private FullNode[] _fullNodes;
        /// <summary>
        /// Indexed 1.._numTiles by tile number with slot 0 unused; an entry stays null until
        /// AddTile fills it and goes null again in RemoveTile.
        /// </summary>
        internal Tile[] _tiles;
        private TabControl _zeroMenuTabControl = null;
        /// <summary>
        /// Animations started for the current transition; TerminateActivities drains this list, and
        /// the bounce callbacks remove their own entries when they finish.
        /// </summary>
        private ArrayList _activities;
        private bool _editingText;
        private bool _firstRun;
        private string _buildInfoDescription = "";

        /// <summary>
        /// FIFO of Keys values, QueuedPiccoloEvent and QueuedClientEvent structs held while
        /// InTransition is true; the InTransition setter replays them in arrival order.
        /// </summary>
        private Queue _eventQueue;
        private bool _inTransition;
        private ZoomSpaceLayer _zoomSpaceLayer;
        private ZoneLayer _zoneLayer;
        private FullLayer _fullLayer;
        private PLayer _zeroMenuLayer;
        private string _searchEngineName;
        private string _searchEngineURL;

        /// <summary>
        /// Layout measurements exposed read-only through the properties below; of this group,
        /// InitUI sets only the zone column and row counts, from the tile count.
        /// </summary>
        private Size _screenDim;
        private int _numTiles;
        private int _thumbCanvasWidth;
        private int _thumbCanvasHeight;
        private int _quarterCanvasWidth;
        private int _quarterCanvasHeight;
        private int _fullCanvasWidth;
        private int _fullCanvasHeight;
        private int _fullCanvasSplitHeight;
        private int _fullSponsorHeight;
        private int _zoomspaceZoneCols;
        private int _zoomspaceZoneRows;
        private int _zoomspaceCenterHGap;
        private int _zoomspaceCenterVGap;
        private int _zoomspaceHGap;
        private int _zoomspaceVGap;
        private int _zoomspaceHOffset;
        private int _zoomspaceVOffset;
        private int _zoneHGap;
        private int _zoneVGap;

        private ZZBitmap _zeroMenuImage;
        private ZZBitmap _zeroMenuFocusedImage;
        private ZZBitmap _zeroMenuInboxImage;
        private ZZBitmap _zeroMenuInboxFocusedImage;
        private Button _zeroMenu;
        /// <summary>
        /// Null until ShowProgress creates it, so UpdateLoadingState checks it before each progress
        /// update and before pumping events.
        /// </summary>
        private ProgressView _loadProgress;

        private string _store_ui_config_res;
        private string _store_ui_common_res;
        private string _store_ui_zoomspace_res;
        private string _store_ui_zone_res;
        private string _store_ui_full_res;
        
        /// <summary>
        /// Created once by LoadInboxMessages and then kept for the life of the control; the
        /// InboxService getter creates it on demand.
        /// </summary>
        private InboxReceiverService _inboxService;
        private System.Windows.Forms.Timer _exitTimer;
        private System.Windows.Forms.Timer _installUpgradeTimer;

        private Canvas _searchCanvas;
        private Text _searchBox;
        private Canvas _p2pCanvas;
        private Text _p2pAddressBox;
        private Text _p2pMessageBox;
        private string _p2pTileID;

        /// <summary>
        /// Per-tile loading state, indexed by tile number. Slot 0 receives the whole-app updates
        /// that callers send with tile number 0; the progress sum and the all-tiles checks read
        /// only slots 1 to _numTiles.
        /// </summary>
        private LoadingState[] _LoadingState;
        /// <summary>
        /// Overall loading phase. UpdateLoadingState moves it only forward through the LoadingState
        /// order, and once it is Complete further updates are ignored.
        /// </summary>
        private LoadingState _currentLoadingState;

        /// <summary>
        /// Set by the first CompleteInitialization call so later calls only log.
        /// </summary>
        private Boolean _initialized = false;

        /// <summary>
        /// Static and created lazily by the ScriptingRuntime property, so all control instances
        /// share one runtime.
        /// </summary>
        static private Runtime _scriptingRuntime = null;


        //
        // Constructors
        //
        public ValsaVioControl(ScreenResolutions scr)
        {
            // Construction only sets up the image cache, collections, resolution and key capture;
            // the scene graph is built later by Initialize. InitImageCacheSize reads the store, so
            // the store must be usable before the control is constructed.
            AppState.Initialize(this);
            InitImageCacheSize();
            ClientSize = new Size( 1, 1 );
            _activities = new ArrayList();
            _views = new Stack();
            _eventQueue = new Queue();
            ScreenResolution = scr;
            // On Pocket PC this opens GX input through the setter, because the static flag starts
            // false.
            CaptureHardwareKeys = true;
        }

	    #region Properties
        /// <summary>
        /// Gives the tile name for a full, detail or dialog view on top of the stack; for any other
        /// view it returns an empty string.
        /// </summary>
        public string ActiveTileName {
            get {
                string name = string.Empty;
                if (ActiveView is FullView) {
                    name = (ActiveView as FullView).fullNode.Tile.Name;
                } else if (ActiveView is DetailView) {
                    name = (ActiveView as DetailView).detailCanvas.tile.Name;
                } else if (ActiveView is DialogView) {
                    name = (ActiveView as DialogView).dialogCanvas.tile.Name;
                }

                return name;
            }
        }

        public string ActiveViewName {
            get {
                    // ActiveView returns null on an empty stack, so this throws
                    // NullReferenceException before Initialize has pushed a view.
                    return ActiveView.GetType().Name;
            }
        }
	#endregion

	#region UI Creation

        /// <summary>
        /// Sizes the image cache according to the available physical memory.
        /// </summary>
        private void InitImageCacheSize() {
            // Starts from the configured minimum. When no memory figure is available (-1), the
            // maximum is used. Otherwise 10,000,000 of the reported figure is held back and the
            // rest is used, capped at the maximum. Example: min 2,000,000, max 8,000,000, avail
            // 14,000,000 gives 4,000,000; avail 30,000,000 gives 8,000,000; avail 9,000,000 keeps
            // 2,000,000.
            int min =(int)Store.getNode("/ui/config/MinImageCacheSize").value;
            int max =(int)Store.getNode("/ui/config/MaxImageCacheSize").value;
            int avail = ClientUtil.AvailPhysicalMemory;
            int size = min;
            if (avail == -1){
                size = max;
            } else if (avail > 10000000) {
                size = avail - 10000000;
                size = size > max ? max : size;
            }
            ImageCache.Instance.MaxMemory = size;
        }

        /// <summary>
        /// Builds the scene graph, shows the zoom space and either asks the user to accept
        /// the terms or completes the initialization.
        /// </summary>
        public void Initialize()
        {
            // Logging build info first fills BuildInfoDescription, which
            // InitializeDeviceDataInStore copies at the end of this method.
            LogBuildInfo();
            // The work queue runs its tasks through this control, and the loading below queues
            // them at once, so the queue must know the control first.
            UIWorkQueue.UIControl = this;
            // InitUI sets the tile count and zone grid, CreateLayers makes the layers the nodes
            // are added to, and LoadSceneGraph then fills them; this order is required because
            // each step reads what the previous one set.
            InitUI();
            CreateLayers();
            LoadSceneGraph();

            // The first view is pushed directly onto the stack, not through PushView, so no
            // transition starts and Go is not called for it.
            ZoomSpaceView zoomSpaceView = new ZoomSpaceView(this);
            _views.Push(zoomSpaceView);
            zoomSpaceView.SetZoneNum(1);
            Root.Initialize();
            Focus();

            // A missing or empty account id in the store sends the user through the terms view;
            // otherwise loading starts at once through CompleteInitialization.
            IStorageProvider zzidNode = ClientStore._Root.OpenKey("/user/zzid");
            string zzid = zzidNode.Value as string;
            if (zzid == null || zzid.Equals(""))
                ShowEULA();
            else
                CompleteInitialization();

            InitializeDeviceDataInStore();
        }

        public void PopToZoomSpaceView()
        {
            // Each PopView only starts the top view's Leave; TerminateActivities then ends its
            // animation, and the loop checks ActiveView again. It therefore ends only when those
            // calls have popped the stack down to the zoom-space view through PopViewImpl.
            while (!(ActiveView is ZoomSpaceView)) {
                PopView();
                TerminateActivities();
            }
        }

        private void InitializeDeviceDataInStore()
        {
            // Copies platform facts and the build description into DeviceMapping once the UI is
            // built; it runs after either branch of the account check above.
            DeviceMapping.oeminfo = DeviceData.PlatformDetector.GetOEMInfo();
            DeviceMapping.manufacturer = DeviceData.PlatformDetector.GetPlatformManufacturer();
            DeviceMapping.platform = DeviceData.PlatformDetector.GetPlatformName();
            DeviceMapping.zumobibuild = BuildInfoDescription;
            DeviceMapping.osversion_platform = DeviceData.PlatformDetector.GetOSVersionPlatform();
            DeviceMapping.osversion_version = DeviceData.PlatformDetector.GetOSVersionVersion();
            DeviceMapping.environment_version = DeviceData.PlatformDetector.GetEnvironmentVersion();
        }

        private void LogBuildInfo()
        {
            try {
                // The build-info type is found by name at run time; if the type or its field is
                // missing, the description stays empty, because a null field throws inside the try
                // and the catch ignores it.
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.Type buildInfo = assembly.GetType("ValsaVio.Client.BuildInfo");
                if (buildInfo != null) {
                    FieldInfo field = buildInfo.GetField("description");
                    string description = field.GetValue(null) as string;
                    _buildInfoDescription = description;
                    if (description != null)
                        LOG.INFO(string.Format("Build info: {0}", description));
                }
            } catch (Exception) {
            }
        }

        private void InitUI()
        {
            // Reads the search engine settings from the store; ShowSearch and SearchEventHandler
            // fall back on these when a tile gives no engine of its own.
            _searchEngineName = (string)Store.getNode("/ui/config/SearchEngineName").value;
            _searchEngineURL = (string)Store.getNode("/ui/config/SearchEngineURL").value;

            _numTiles = (int)Store.getNode("/ui/config/MaxNumTiles").value;
            // One extra slot so tile numbers can be used as indexes starting at 1.
            _tiles = new Tile[_numTiles + 1];

			// Initialize the loading logic
            this._currentLoadingState = LoadingState.TilesLoading;
            // Every tile starts in TilesLoading. Each call here also runs the all-loaded check,
            // which fails while any slot is still TilesLoading; no progress view exists yet, so
            // nothing is drawn.
            this._LoadingState = new LoadingState[this._numTiles + 1];
            for (int i=1; i<=this._numTiles; ++i) {
                UpdateLoadingState(i, LoadingState.TilesLoading);
			}

            // Only two grid sizes exist, with four tiles per zone: 16 tiles give a 2x2 zone grid
            // and 36 tiles a 3x3 grid. Any other count throws, which stops Initialize.
            switch (this._numTiles) {
                case 16:
                    this._zoomspaceZoneCols = 2;
                    this._zoomspaceZoneRows = 2;
                    break;
                case 36:
                    this._zoomspaceZoneCols = 3;
                    this._zoomspaceZoneRows = 3;
                    break;

                default:
                    throw new Exception( "Invalid maximum number of tiles: " + this._numTiles );
            }
        }

        private void LoadSceneGraph()
        {
            // The structures must load in this order: zone nodes are linked through the zoom-space
            // nodes, and full nodes read their zone node's bounds and scale.
            this.Camera.Brush = new System.Drawing.SolidBrush(Constants.BGND_COLOR);

            LoadZoomSpaceStructure();
            LoadZoneStructure();
            LoadFullStructure();
        }

        /// <summary>
        /// Updates the scene graph for a new screen resolution.
        /// </summary>
        public void UpdateSceneGraph(ScreenResolutions newScreenRes)
        {
            // Pop all non-persistent views off the stack. These views don't have well-defined update
            // mechanisms, so we can only pop them off and force the user to redraw them
            while (
                (!(ActiveView is ZoomSpaceView)) &&
                (!(ActiveView is ZoneView)) &&
                (!(ActiveView is FullView)) &&
                (!(ActiveView is EULAView)) &&
                (!(ActiveView is CreateAccountView)) &&
                (!(ActiveView is LoginView)) &&
                (!(ActiveView is MessageView)) &&
                (!(ActiveView is ProgressView))
                ) 
            {
                // Activities are terminated before each pop so a running animation does not keep
                // ActiveView from changing; the loop stops at the first view of a kind listed in
                // the condition.
                this.TerminateActivities();
                PopView();
            }

            // Cached drawings of the zoom space, zones and zero menu are made for the old size, so
            // they are dropped before anything is resized.
            ZoomSpaceView.ClearRepresentation(this);
            ZoneView.ClearCachedNodeRepresentations(this);
            ZeroMenuView.ClearCache();

			// Allow each of the views to update their canvas' screen dimensions
			foreach (View view in this._views) {
                // Views on the stack update first; the new resolution is assigned only after this
                // loop.
                view.ScreenDimensionsUpdated();
			}

            ScreenResolution = newScreenRes;

            int i;

            // Zoom-space and zone nodes are numbered 1 to rows*cols, so this runs 4 or 9 times;
            // full nodes are then updated for every tile.
            for (i = 1; i <= (_zoomspaceZoneRows * _zoomspaceZoneCols); ++i)
            {
                this._zoomSpaceNodes[i].ScreenDimensionsUpdated(i);
                this._zoneNodes[i].ScreenDimensionsUpdated(i);
            }

            for (i = 1; i <= this._numTiles; ++i) {
                _fullNodes[i].ScreenDimensionsUpdated();
            }

            UpdateZeroMenuPosition();

            // Now update the structure
            UpdateZoneStructure();
            UpdateFullStructure();
            
            // The camera is moved last, after every node has its new bounds.
            ActiveView.UpdateCamera();
        }

        // -------------------------------------------------------------------------------------------

        private void LoadZoomSpaceStructure()
        {
            // Zones are numbered row by row starting at 1, so a zone's number is row*cols+col+1;
            // in a 3x3 grid, row 1 column 2 is zone 6.
            this._zoomSpaceNodes = new ZoomSpaceNode[ 1 + (this._zoomspaceZoneCols * this._zoomspaceZoneRows) ];

            int zoneNum = 1;
            for (int row = 0; row < _zoomspaceZoneRows; ++row)
            {
                for (int col = 0; col < _zoomspaceZoneCols; ++col)
                {
                    ZoomSpaceNode zoomSpaceNode = new ZoomSpaceNode(this, zoneNum);
                    this.ZoomSpaceLayer.AddChild(zoomSpaceNode);
                    this._zoomSpaceNodes[zoneNum] = zoomSpaceNode;
                    zoneNum++;
                }
            }

            // The zero-menu button is created after the zone nodes and added to the layer last,
            // then positioned by UpdateZeroMenuPosition.
            this._zeroMenu = new Button(ButtonType.simple, this.ZeroMenuImage, this.ZeroMenuFocusedImage, null);
            UpdateZeroMenuPosition();
            _zeroMenu.onClick += new ClientEventHandler(zeroMenu_onClick);
            this.ZoomSpaceLayer.AddChild(this._zeroMenu);
        }

        /// <summary>
        /// Also resets the button to the plain images, so any unread-inbox images shown before are
        /// replaced.
        /// </summary>
        private void UpdateZeroMenuPosition() {
            this._zeroMenu.EnabledBitmap = this.ZeroMenuImage;
            this._zeroMenu.EnabledFocusedBitmap = this.ZeroMenuFocusedImage;

            // Centres the button at the bottom edge with integer division; on a 240x320 screen a
            // 40x20 button goes to X=100, Y=300.
            this._zeroMenu.X = this.ScreenDim.Width / 2 - this._zeroMenu.width / 2;
            this._zeroMenu.Y = this.ScreenDim.Height - this._zeroMenu.height;
        }

        /// <summary>
        /// Swaps between the plain and unread-inbox images on the main button and on the zero-menu
        /// buttons of zone nodes 1 to 4.
        /// </summary>
        internal bool ZeroMenuUnreadInboxMessages {
            set {
                if (value) {
                    _zeroMenu.EnabledBitmap = this.ZeroMenuInboxImage;
                    _zeroMenu.EnabledFocusedBitmap = this.ZeroMenuInboxFocusedImage;
                    for (int i = 1; i <= 4; ++i) {
                        _zoneNodes[i].ZeroMenu.EnabledBitmap = this.ZeroMenuInboxImage;
                        _zoneNodes[i].ZeroMenu.EnabledFocusedBitmap = this.ZeroMenuInboxFocusedImage;
                    }
                } else {
                    _zeroMenu.EnabledBitmap = this.ZeroMenuImage;
                    _zeroMenu.EnabledFocusedBitmap = this.ZeroMenuFocusedImage;
                    for (int i = 1; i <= 4; ++i) {
                        _zoneNodes[i].ZeroMenu.EnabledBitmap = this.ZeroMenuImage;
                        _zoneNodes[i].ZeroMenu.EnabledFocusedBitmap = this.ZeroMenuFocusedImage;
                    }
                }
            }
        }

        /// <summary>
        /// During a transition the click is queued and replayed when the transition ends; the menu
        /// opens only from the zoom-space view.
        /// </summary>
        internal void zeroMenu_onClick(ClientEventArgs args)
        {
            if (this.InTransition) {
                this.QueueEvent(new ClientEventHandler(zeroMenu_onClick), args);
                return;
            }
            if (!(this.ActiveView is ZoomSpaceView)) { return; }
            PushView(new ZeroMenuView(this));
        }

        /// <summary>
        /// Zone nodes start hidden and not pickable; each one is linked to its zoom-space node so
        /// later code can reach it through ZoomSpaceNode.ZoneNode.
        /// </summary>
        private void LoadZoneStructure() {
            this._zoneNodes = new ZoneNode[1 + (this._zoomspaceZoneCols * this._zoomspaceZoneRows)];

            int zoneNum = 1;
            for (int row = 0; row < _zoomspaceZoneRows; ++row) {
                for (int col = 0; col < _zoomspaceZoneCols; ++col) {
                    ZoneNode zoneNode = new ZoneNode(this, zoneNum);
                    ClientUtil.SetVisibleAndPickable(zoneNode, false);
                    this.ZoneLayer.AddChild(zoneNode);
                    this.GetZoomSpaceNode(zoneNum).ZoneNode = zoneNode;
                    this._zoneNodes[zoneNum] = zoneNode;
                    zoneNum++;
                }
            }

            UpdateZoneStructure();
        }

        /// <summary>
        /// Places each zone node over its zoom-space node. Scale, offset and bounds are reset first
        /// so ComputeFullBounds measures the unscaled content.
        /// </summary>
        private void UpdateZoneStructure() {
            int zoneNum = 1;
            for (int row = 0; row < _zoomspaceZoneRows; ++row) {
                for (int col = 0; col < _zoomspaceZoneCols; ++col) {
                    ZoomSpaceNode zoomSpaceNode = this.GetZoomSpaceNode(zoneNum);
                    RectangleF zoomFullBounds = zoomSpaceNode.GlobalFullBounds;

                    ZoneNode zoneNode = _zoneNodes[zoneNum];

                    zoneNode.Scale = 1;
                    zoneNode.SetOffset(0, 0);
                    zoneNode.SetBounds(0, 0, 0, 0);

                    Single xToMove = zoomFullBounds.X;
                    Single yToMove = zoomFullBounds.Y;

                    // Scale is chosen so the zone content is exactly as wide as its zoom-space
                    // node; a node 100 wide over content 400 wide gives 0.25.
                    Single zoneContentScale = zoomFullBounds.Width / zoneNode.ComputeFullBounds().Width;

                    zoneNode.SetOffset(xToMove, yToMove);
                    zoneNode.Scale = zoneContentScale;
                    // Bounds are set to the union of the children after scaling so picking matches
                    // the drawn area.
                    zoneNode.Bounds = zoneNode.UnionOfChildrenBounds;
                    
                    zoneNum++;
                }
            }
        }

        /// <summary>
        /// One full node per tile, hidden until its view shows it, placed in the full layer and
        /// linked to its zone node.
        /// </summary>
        private void LoadFullStructure()
        {
            this._fullNodes = new FullNode[this._numTiles + 1];

            // Iterate all tiles
            for (int tileNum = 1; tileNum <= this._numTiles; tileNum++) {
                int zoneNum;
                int quartile;

                // Get the zone and quartile number
                ClientUtil.GetPosFromTileNum( this, tileNum, out zoneNum, out quartile );

                ZoomSpaceNode zoomSpaceNode = this.GetZoomSpaceNode(zoneNum);
                ZoneNode zoneNode = zoomSpaceNode.ZoneNode;

                FullNode fullNode = new FullNode(this, zoneNum, quartile);
                
                // Don't display nodes until transition to ZoomSpaceView
                ClientUtil.SetVisibleAndPickable(fullNode, false);

                // Add the FullNode to the _fullLayer
                this.FullLayer.AddChild(fullNode);
                fullNode.ZoneNode = zoneNode;
                this._fullNodes[tileNum] = fullNode;
            }

            UpdateFullStructure();
        }
  
        /// <summary>
        /// Lays out each full node over its quadrant of the zone's scaled 2x2 area, which is two
        /// quarter canvases plus one gap in each direction.
        /// </summary>
        private void UpdateFullStructure() {

            // Iterate all tiles
            for (int tileNum = 1; tileNum <= this._numTiles; tileNum++) {
                int zoneNum;
                int quartile;

                // Get the zone and quartile number
                ClientUtil.GetPosFromTileNum( this, tileNum, out zoneNum, out quartile );

                ZoomSpaceNode zoomSpaceNode = this.GetZoomSpaceNode(zoneNum);
                ZoneNode zoneNode = zoomSpaceNode.ZoneNode;

                // Example: quarter width 100, gap 10, zone scale 0.5 gives a zone area 0.5*210 =
                // 105 wide.
                RectangleF ZoneFullBounds = new RectangleF(zoneNode.FullBounds.X, zoneNode.FullBounds.Y,
                    zoneNode.Scale * (2 * this._quarterCanvasWidth + this._zoneHGap), zoneNode.Scale * (2 * this._quarterCanvasHeight + this._zoneVGap));

                FullNode fullNode = this._fullNodes[tileNum];

                fullNode.SetOffset(0, 0);
                fullNode.Scale = 1;

                Single xToMove = 0;
                Single yToMove = 0;

                // Scale makes the full canvas as wide as one scaled quarter; with zone scale 0.5,
                // quarter width 100 and full width 200, the scale is 0.25.
                Single fullCanvasContentScale = (zoneNode.Scale * this._quarterCanvasWidth) / (fullNode.FullBounds.Width);

                switch( quartile ) {
                    case 1: // top left corner
                        xToMove = ZoneFullBounds.X;
                        yToMove = ZoneFullBounds.Y;
                        break;

                    case 2: // top right corner
                        // Right-hand quadrants start one scaled quarter width back from the area's
                        // right edge; with the numbers above, X + 105 - 50 = X + 55.
                        xToMove = ZoneFullBounds.X + ZoneFullBounds.Width - (this._quarterCanvasWidth * zoneNode.Scale);
                        yToMove = ZoneFullBounds.Y;
                        break;

                    case 3: // bottom left corner
                        xToMove = ZoneFullBounds.X;
                        yToMove = ZoneFullBounds.Y + ZoneFullBounds.Height - (this._quarterCanvasHeight * zoneNode.Scale);
                        break;

                    case 4: // bottom right corner
                        xToMove = ZoneFullBounds.X + ZoneFullBounds.Width - (this._quarterCanvasWidth * zoneNode.Scale);
                        yToMove = ZoneFullBounds.Y + ZoneFullBounds.Height - (this._quarterCanvasHeight * zoneNode.Scale);
                        break;
                }
                
                fullNode.SetOffset( xToMove, yToMove );
                fullNode.Scale = fullCanvasContentScale;
            }
        }

        /// <summary>
        /// Tiles can't be compiled on the device, so this always fails.
        /// </summary>
        private void CompileTile(string path, out string id) {
            // The out id is set before the constraint fails, since C# requires an out parameter to
            // be assigned.
            id = "error";
            CONSTRAINT.FAIL("can't compile tiles on device");
        }

        /// <summary>
        /// Start loading the tiles.  Queues a load task for each tile.
        /// </summary>
        private void LoadTilesBackground() {
            // Queues a LoadTileTask for every position, zone by zone and quadrant by quadrant,
            // with priorities counting up from 30; 16 tiles get priorities 30 to 45. Each tile's
            // id and instance come from TileListMapping.
            int maxZone = this.ZoomSpaceZoneCols * this.ZoomSpaceZoneRows;
            int count = 0;
            for (int zoneNum = 1; zoneNum <= maxZone; ++zoneNum) {
                for (int quad = 1; quad <= 4; ++quad) {
                    int num = ClientUtil.GetTileNumFromPos(this, zoneNum, quad);

                    TileMapping tile = TileListMapping.GetTile(num);
                    string path = tile.id;
                    int instance = tile.instance;

                    UIWorkQueue.Instance.AddTask(new LoadTileTask(this, 30 + count, path, num, instance));
                    ++count;
                }
            }
        }

        /// <summary>
        /// Runs only on first run, from CompleteInitialization.
        /// </summary>
        private void CleanupStore() {
            // Remove directories in the tiles folder that correspond to non-tile directories
            string rootTiles = System.IO.Path.Combine(ClientStore.RootStorePath, "tiles");
            if (Directory.Exists(rootTiles)) {
                string[] tilesSpaces = Directory.GetDirectories(rootTiles);
                foreach (string tileSpace in tilesSpaces) {
                    // The part of the path after the root keeps its leading separator; a folder
                    // "tiles\abc" gives "\abc" and is deleted, while "tiles\abc_1" contains an
                    // underscore and is kept.
                    string strippedTileSpace = tileSpace.Substring(rootTiles.Length);
                    if (strippedTileSpace.IndexOf("_") == -1) {
                        LOG.DEBUG("Deleting directory " + tileSpace);
                        Directory.Delete(tileSpace, true);
                    }
                }
            }

            // Remove the My Welreto Store folders if they exist
            string mfs = System.IO.Path.Combine(ClientStore.RootInstallPath, @"My Documents\My Welreto Store");
            if (Directory.Exists(mfs)) {
                LOG.DEBUG("Deleting directory " + mfs);
                Directory.Delete(mfs, true);
            }
            // When the install root is not the device root, the same folder is also removed from
            // the device root.
            if (!ClientStore.RootInstallPath.Equals("\\")) {
                mfs = @"\My Documents\My Welreto Store";
                if (Directory.Exists(mfs)) {
                    LOG.DEBUG("Deleting directory " + mfs);
                    Directory.Delete(mfs, true);
                }
            }
        }

        /// <summary>
        /// Runs as a queued task once every tile reaches TilesLoaded; the inbox service is started
        /// here, after tile loading.
        /// </summary>
        private void TileLoadingComplete() {
            // Activate the canvasses once all the tile stuff's loaded
            View view = this.ActiveView;
            if (view is ZoomSpaceView) {
                view.ActivateCanvases();
            }

            // Start checking for upgrades
            UpgradeManager.Start();

            // Since the inbox receiver is a means for pushing tiles, the responses are handled by
            // the ClientControl
            LoadInboxMessages();
        }

        /// <summary>
        /// Runs after loading is Complete: it removes the progress view and, when exactly one zone
        /// holds tiles, opens that zone directly.
        /// </summary>
        private void TileOnLoadComplete() {
            this.PopView();
            this.TerminateActivities();

            int lockZoneNum = GetLockedZoneNumber();
            if (lockZoneNum > 0 && lockZoneNum <= ZoomSpaceZoneCols * ZoomSpaceZoneRows)
                GetZoomSpaceNode(lockZoneNum).ActivateZone(new ClientEventArgs(lockZoneNum));
	        
		    // The tile loading's now complete, so stop the loading animation
            AppState.StopUIQueue();

            // Now that stuff is loaded, turn off unattended mode
            UserNotifications.LeaveUnattendedMode();

            // Start synchronizing tiles
            for (int tile=1; tile <= _numTiles; ++tile) {
                Tile t = _tiles[tile];
                if (!(t is StateTile))
                    t.StartSyncTrees(true);
            }
        }

        /// <summary>
        /// A zone number outside 1..zones returns false without scanning the tiles.
        /// </summary>
        internal bool IsZoneLocked(int zone) {
            int maxZone = this.ZoomSpaceZoneCols * this.ZoomSpaceZoneRows;
            if (zone <= 0 || zone > maxZone)
                return false;

            return zone == GetLockedZoneNumber();
        }

        /// <summary>
        /// A zone counts as empty only if all four of its tiles are StateTiles in the Empty state.
        /// The result is the one non-empty zone, or 0 when no zone or more than one holds tiles.
        /// Example with four zones: only zone 3 non-empty gives 3; zones 2 and 3 non-empty give 0.
        /// </summary>
        internal int GetLockedZoneNumber() {
            int maxZone = this.ZoomSpaceZoneCols * this.ZoomSpaceZoneRows;
            bool[] lockStatus = new bool[maxZone + 1];
            for (int zoneNum = 1; zoneNum <= maxZone; zoneNum++) {
                lockStatus[zoneNum] = true;
                for (int quad = 1; quad <= 4; quad++) {
                    int tileNum = ClientUtil.GetTileNumFromPos( this, zoneNum, quad );
                    StateTile tile = _tiles[tileNum] as StateTile;
                    if (tile == null || tile.State != StateTile.Type.Empty) {
                        lockStatus[zoneNum] = false;
                        break;
                    }
                }
            }

            int lockZoneNum = 0;
            for (int zone = 1; zone <= maxZone; zone++) {
                if (!lockStatus[zone]) {
                    if (lockZoneNum == 0)
                        lockZoneNum = zone;
                    else {
                        // More than one zone holds tiles, so no zone can be locked.
                        lockZoneNum = 0;
                        break;
                    }
                }
            }

            return lockZoneNum;
        }

        /// <summary>
        /// Start the inbox service
        /// </summary>
        private void LoadInboxMessages() {
            // Only start the inbox service once, since its lifetime's the same as that of the app
            if (_inboxService == null) {
                // The service is built with the host address and the user id held at this moment,
                // so it runs after login has stored the id.
                string hostUri = ValsaVio.Client.Network.Network.HostUri;
                string zzid = GlobalStore.Zzid;
                
                _inboxService = new InboxReceiverService(null, hostUri, zzid, InboxServiceRequestCallback);
                ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(_inboxService);
                _inboxService.onMessageReceived += new EventHandler(inboxService_onMessageReceived);
            }
        }

        /// <summary>
        /// Network callbacks are moved onto the UI work queue; the caller object binds tileID and
        /// requestId because the task delegate takes no arguments.
        /// </summary>
        private void InboxServiceRequestCallback(string tileID, int requestId) {
            InboxServiceRequestCaller requestCaller = new InboxServiceRequestCaller(this, tileID, requestId);
            UIWorkQueue.Instance.AddTask( new UIWorkTask(200, new UIWorkTask.Task(requestCaller.RequestCallback)) );
        }

        internal class InboxServiceRequestCaller {
            ValsaVioControl _clientControl;
            string _tileId;
            int _requestId;

            internal InboxServiceRequestCaller(ValsaVioControl clientControl, string tileID, int requestId) {
                _clientControl = clientControl;
                _tileId = tileID;
                _requestId = requestId;
            }

            internal void RequestCallback() {
                _clientControl.LocalInboxServiceRequestCallback(_tileId, _requestId);
            }
        }

        /// <summary>
        /// For request 2 the first tile slot whose id matches is replaced with a removed-state
        /// placeholder; when no slot matches, nothing changes.
        /// </summary>
        private void LocalInboxServiceRequestCallback(string tileID, int requestId) {
            // Remove tile request
            if (requestId == 2) {
                int num = 0;
                for (int i = 1; i <= this._numTiles; ++i) {
                    if (this._tiles[i].id == tileID) {
                        num = i;
                        break;
                    }
                }
                if (num != 0) {
                    LoadTile("_RemovedTile", num, 0);
                }
            }
            //else ignore unknown requests
        }

        /// <summary>
        /// Started once ads are synced on first run, or when loading completes on later runs; its
        /// download callback is queued like the inbox callbacks.
        /// </summary>
        private void StartGalleryReceiverService() {
            GalleryReceiverService gallery = new GalleryReceiverService(new GalleryReceiverService.DownloadCompleted(GalleryServiceRequestCallback));
            ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(gallery);
        }

        private void GalleryServiceRequestCallback() {
            UIWorkQueue.Instance.AddTask(new UIWorkTask(200, new UIWorkTask.Task(LocalGalleryServiceRequestCallback)));
        }

        /// <summary>
        /// Sends Complete with tile number 0; this moves the phase to Complete only when it is
        /// AdsSyncd, and has no effect once it is already Complete.
        /// </summary>
        private void LocalGalleryServiceRequestCallback() {
            GalleryBuilder.getInstance().refresh();
            UpdateLoadingState(0, LoadingState.Complete);
        }

        /// <summary>
        /// Link this class to the callback that gets calls when the inbox is poked by the server,
        /// so the notification symbol on the menu can be toggled
        /// </summary>
        private void inboxService_onMessageReceived(object sender, EventArgs e) {
            // Failures while queuing are logged and then thrown again to the service that raised
            // the event.
            try {
                UIWorkQueue.Instance.AddTask(new UIWorkTask(200, new UIWorkTask.Task(inboxService_onMessageReceivedImpl)));
            } catch (Exception ex) {
                LOG.INFO("service_onMessageReceived Error: " + ex.Message);
                throw ex;
            }
        }

        private void inboxService_onMessageReceivedImpl() {
            // With the zero-menu tabs open the inbox reloads at once; otherwise only the menu
            // images switch to the unread style.
            if (_zeroMenuTabControl!=null) _zeroMenuTabControl.ReloadInbox();
            else ZeroMenuUnreadInboxMessages = true;
        }

        /// <summary>
        /// Load the ZDX into a Tile instance and store it in _tiles[tileNum]
        /// 
        /// Also adds a thumbnail canvas, a quarter canvas and a full canvas for the tile to
        /// the canvasses specified by tileNum
        /// 
        /// @param tileNum tray number for the tile
        /// </summary>
        internal bool LoadTile(string tileId, int tileNum, int instanceNum) {
            // Ids with the reserved prefixes become StateTile placeholders with no storage. Any
            // other id is loaded from its tile space, and if that fails the method returns false
            // so LoadTileTask falls back to a download.
            Tile tile = null;
		    TileMapping tileMapping = TileListMapping.GetTile(tileNum);

            if (tileId.StartsWith("_NoTile")) {
                tile = new StateTile(this, tileId, StateTile.Type.Empty);
            } else if (tileId.StartsWith("_BrokenTile")) {
                tile = new StateTile(this, tileId, StateTile.Type.Broken);
            } else if (tileId.StartsWith("_RemovedTile")) {
                tile = new StateTile(this, tileId, StateTile.Type.Removed);
            } else if (tileId.StartsWith("_LoadingTile")) {
                tile = new StateTile(this, tileId, StateTile.Type.Loading);
            } else {
                StorageNode repositoryNode = null;

                try {
                    repositoryNode = ClientStore.Store.OpenTilespace(tileId);
                    tile = LoadTileWithBytecode(tileId, repositoryNode);
                }
                catch (Exception e) {
                    LOG.WARN(e, "Failure loading tile \"" + tileId + "\": " + e.Message);
                }

                if (tile == null)
                    return false;
            }

            try {
                CONSTRAINT.REQUIRE(tile != null, "Unexpected null tile instance during load");

                tile.TileDescriptionPath = tileId;

                // AddTile first removes any tile already in this slot, so a reload replaces the
                // old tile in all three node types.
                this.AddTile(tile, tileNum);

                try {
                    tile.Initialize();

                    // The tile's OnLoad runs later as its own task with priority 60 plus the tile
                    // number, after loading, which keeps startup loading and initializing as two
                    // stages.
                    UIWorkQueue.Instance.AddTask(
                        new InitializeTileTask(this, 60 + tileNum, tile, tileId, tileNum));

                    // The mapping stores the description path when it is set and falls back to the
                    // tile id, keeping the old mapping's path value.
                    if (tile.TileDescriptionPath == null)
                        TileListMapping.Add(new TileMapping(tile.id, tile.Instance, tileNum, (int)tile.type, tileMapping.path));
                    else
                        TileListMapping.Add(new TileMapping(tile.TileDescriptionPath, tile.Instance, tileNum, (int)tile.type, tileMapping.path));
                }
                catch (ScriptingRuntimeException srexc) {
                    Tile.ReportRuntimeException(srexc, "Initialization");
                    return false;
                }
                catch (Exception initexc) {
                    LOG.WARN(initexc, "Failure initializing tile \"" + tileId + "\": " + initexc.Message);
                    return false;
                }
            }
            catch (Exception e) {
                LOG.WARN(e, "Error adding tile " + tileId + ": " + e.Message);
                return false;
            }

            // Setup the instance num now that we've added the tile to the canvases
            if (instanceNum >= 0) {
                tile.Instance = instanceNum;
            } else {
                int newInstance = 0;
                for (int tileNum2 = 1; tileNum2 <= this.NumTiles; ++tileNum2) {
                    Tile t = _tiles[tileNum2];
                    if (tileNum2 != tileNum && t != null && t.id.Equals(tile.id))
                        newInstance = Math.Max(newInstance, t.Instance + 1);
                }
                tile.Instance = newInstance;
            }

            // An install metric is created on first run or once startup loading has passed
            // TilesLoaded; isFirstLoad is true only for first-run loads made during startup.
            if (this._firstRun || (((int)this._currentLoadingState) >= ((int)LoadingState.TilesLoaded))) {
                if (tile != null) {
                    bool isFirstLoad = _firstRun && (((int)this._currentLoadingState) < ((int)LoadingState.TilesLoaded));

                    Metrics.TileInstall tileinstall = new Metrics.TileInstall(tileId, tile.Instance, tile.Location, isFirstLoad);
                }
            }

            return true;
        }

        /// <summary>
        /// Adds up each tile's state value (loading 0, loaded 1, initialized 2) against a full
        /// score of 2 per tile. Example with 16 tiles, 8 loaded and 8 initialized: count 24 gives
        /// 100*24/32 = 75, or on first run 90*24/32 = 67.5, floored to 67; the remaining 10 percent
        /// is left for the ad sync.
        /// </summary>
        private int CalculateLoadingProgress() {
            int count = 0;
            for (int tile=1; tile <= _numTiles; ++tile) {
                count += (int)_LoadingState[tile];
            }

            if (_firstRun) {
                return (int) Math.Floor(90.0 * count / (_numTiles * 2));
            } else {
                return (int) Math.Floor(100.0 * count / (_numTiles * 2));
            }
        }

        /// <summary>
        /// State machine for the overall phase; each case accepts only the events of its phase.
        /// TilesLoading waits for every tile to reach TilesLoaded, TilesLoaded waits for every tile
        /// to reach TilesInitialized, then first run waits for AdsSyncd and then Complete, while
        /// later runs jump straight to Complete.
        /// </summary>
        internal void UpdateLoadingState( int tileNum, LoadingState state ) {
            switch (this._currentLoadingState) {
                case LoadingState.Complete:
                    break;

                case LoadingState.AdsSyncd:
                    if (state == LoadingState.Complete) {
                        _currentLoadingState = LoadingState.Complete;
                        if (_loadProgress != null) {
                            _loadProgress.ProgressLabel = "Done...";
                            _loadProgress.PercentComplete = 100;
                        }
                        // Completion work is queued, not run inline, and the progress view shows
                        // 100 first.
                        UIWorkQueue.Instance.AddTask(new UIWorkTask(80, new UIWorkTask.Task(TileOnLoadComplete)));
                    }
                    break;

                case LoadingState.TilesInitialized:
                    // Here tileNum is 0 when AdSyncComplete sends AdsSyncd, so slot 0 is written,
                    // which the tile checks never read.
                    this._LoadingState[tileNum] = state;
                    if (state == LoadingState.AdsSyncd) {
                        _currentLoadingState = LoadingState.AdsSyncd;
                        if (_loadProgress != null)
                            _loadProgress.PercentComplete = 98;
                        //add gallery listener
                        StartGalleryReceiverService();
                    }
                    break;

                case LoadingState.TilesLoaded:
                    this._LoadingState[tileNum] = state;
                    if (_loadProgress != null)
                        _loadProgress.PercentComplete = CalculateLoadingProgress();

                    bool tilesLoaded = true;
                    for (int tile=1; tile <= _numTiles; ++tile) {
                        // In this phase the check is against TilesInitialized; it uses the enum's
                        // integer order.
                        if (_LoadingState[tile] < LoadingState.TilesInitialized) {
                            tilesLoaded = false;
                            break;
                        }
                    }

                    if (tilesLoaded) {
                        _currentLoadingState = LoadingState.TilesInitialized;
                        if (this._firstRun) {
                            // On first run the control waits for the ad store's sync event and
                            // puts the ad display in fast mode; the phase then stays
                            // TilesInitialized until AdSyncComplete reports.
                            GlobalAdStore.OnAdSyncComplete +=
                                new GlobalAdStore.AdSyncComplete(
                                    AdSyncCompleteCallback );

                            // Put the ad display into fast-mode during first run, so it doesn't take too
                            // long to download the ads.
                            IAdDisplay adDisplay = AdDisplay.Singleton;
                            adDisplay.EnableFastMode( true );

                            if (_loadProgress != null)
                                _loadProgress.ProgressLabel = "Syncing...";
                        } else {
                            _currentLoadingState = LoadingState.Complete;
                            if (_loadProgress != null) {
                                _loadProgress.ProgressLabel = "Done...";
                                _loadProgress.PercentComplete = 100;
                            }
                            UIWorkQueue.Instance.AddTask(new UIWorkTask(80, new UIWorkTask.Task(TileOnLoadComplete)));

                            //add gallery listener
                            StartGalleryReceiverService();
                        }
                    }
                    break;

                case LoadingState.TilesLoading:
                    this._LoadingState[tileNum] = state;
                    if (_loadProgress != null)
                        _loadProgress.PercentComplete = CalculateLoadingProgress();

                    bool allTilesLoaded = true;
                    for (int tile=1; tile <= _numTiles; ++tile) {
                        if (_LoadingState[tile] < LoadingState.TilesLoaded) {
                            allTilesLoaded = false;
                            break;
                        }
                    }

                    if (allTilesLoaded) {
                        _currentLoadingState = LoadingState.TilesLoaded;
                        // TileLoadingComplete runs as a queued task at priority 50 so it starts
                        // after this update returns.
                        UIWorkQueue.Instance.AddTask(new UIWorkTask(50, new UIWorkTask.Task(TileLoadingComplete)));
                    }
                    break;
            }

            // Pumps pending window messages so the progress view redraws while loading runs on the
            // UI thread.
            if (_loadProgress != null)
                Application.DoEvents();
        }

        /// <summary>
        /// The ad store's callback is moved onto the UI work queue at priority 110.
        /// </summary>
        private void AdSyncCompleteCallback() {
            UIWorkQueue.Instance.AddTask(new UIWorkTask(110, new UIWorkTask.Task(AdSyncComplete)));
        }

        private void AdSyncComplete() {
            // shutdown the callback we already processed it
            GlobalAdStore.OnAdSyncComplete -=
                new GlobalAdStore.AdSyncComplete(
                    AdSyncCompleteCallback );

            // take off fast sync mode
            IAdDisplay adDisplay = AdDisplay.Singleton;
            adDisplay.EnableFastMode( false );

            UpdateLoadingState(0, LoadingState.AdsSyncd);
        }


		internal Runtime ScriptingRuntime {
			get {
				if (_scriptingRuntime == null) {
					_scriptingRuntime = new Runtime();
					// Set only when the runtime is first created, so every later caller sees
					// buffered events.
					Runtime.EventType = Runtime.EventTypes.Buffered;
				}
				return _scriptingRuntime;
			}
		}

        private Tile LoadTileWithBytecode(string tileId, StorageNode storeNode) {
            LOG.INFO("Loading tile with bytecode " + tileId);

            // A missing Bytecode key comes back as a NullStorageNode, not null, so it is checked
            // by type and the method returns null for LoadTile to treat as failure.
            IStorageNode bytecodeNode = storeNode.FindKey("Bytecode");
            if (bytecodeNode is NullStorageNode) {
                LOG.WARN(null, "Couldn't load tile \"" + tileId + "\": no bytecode was specified");
                return null;
            }

            // The bytecode file name is read from the node's FileReference metadata and given to
            // the tile.
            IStorageProvider bytecodeReference = (bytecodeNode as StorageNode).FindNodeMetadataKey(
                "FileReference");
            CONSTRAINT.WARN(bytecodeReference != null, "Tile \"" + tileId + "\" is missing the bytecode file metadata.");

			ZZMLTile tile = new ZZMLTile(this, tileId, storeNode, bytecodeReference.Value as string);
            // Sync trees are loaded now but started later, in AddTile or TileOnLoadComplete.
            tile.LoadSyncTrees();
			return tile;
        }

        /// <summary>
        /// Puts a tile into a slot: the thumbnail, quarter and full canvases are attached to the
        /// zoom-space, zone and full nodes for that position.
        /// </summary>
        internal void AddTile( Tile tile, int tileNum ) {
            int zoneNum;
            int quartile;

            // Get zone and quartile numbers from tileNum
            ClientUtil.GetPosFromTileNum( this, tileNum, out zoneNum, out quartile );
            ZoomSpaceNode zoomSpaceNode = this.GetZoomSpaceNode(zoneNum);

            ZoneNode zoneNode = zoomSpaceNode.ZoneNode;

            FullNode fullNode = this._fullNodes[tileNum];
            if (_tiles[tileNum] != null) {
                RemoveTile(tileNum);
            }

            // Now add the thumbnails and tile canvas references to the nodes
            zoomSpaceNode.AddThumbCanvas(tile, zoneNum, quartile);
            zoneNode.AddQuarterCanvas(tile, quartile);
            fullNode.SetFullCanvas(tile);
            tile.FullNode = fullNode;

            // Don't sync the empty tiles
            if (((int)this._currentLoadingState) >= ((int)LoadingState.TilesInitialized)
                && !(tile is StateTile)) {
                tile.StartSyncTrees(false);
            }

            this._tiles[tileNum] = tile;
            // The cached zoom-space drawing no longer matches, so it is dropped and rebuilt at
            // once when a zoom-space or zone view is showing.
            ZoomSpaceView.ClearRepresentation(this);
            if ((this.ActiveView is ZoomSpaceView)||(this.ActiveView is ZoneView)) {
                this.ZoomSpaceLayer.ZoomSpaceView.CacheRepresentation();
            }
        }

        /// <summary>
        /// Detaches the tile from its three nodes, clears the slot and disposes the tile; an empty
        /// slot returns at once.
        /// </summary>
        public void RemoveTile(int tileNum) {
            if (_tiles[tileNum] == null)
                return;

            int zoneNum;
            int quartile;

            // Get zone and quartile numbers from tileNum
            ClientUtil.GetPosFromTileNum( this, tileNum, out zoneNum, out quartile );
            Tile tile = _tiles[tileNum];
            // Id, instance and location are read before OnUnload and Dispose so the uninstall
            // metric can still use them.
            string tileId = tile.id;
            int instance = tile.Instance;
            string tileLocation = tile.Location;
            tile.OnUnload();
            ZoomSpaceNode zoomSpaceNode = this.GetZoomSpaceNode(zoneNum);

            ZoneNode zoneNode = zoomSpaceNode.ZoneNode;

            FullNode fullNode = this._fullNodes[tileNum];

            // Now remove the thumbnails and tile canvas references from the nodes
            zoomSpaceNode.RemoveThumbCanvas(tile);
            zoneNode.RemoveQuarterCanvas(tile);
            fullNode.RemoveFullCanvas();
            this._tiles[tileNum] = null;
            tile.Dispose();

            // Uninstall metrics are created only after startup loading and never for placeholder
            // tiles.
            if ((int) this._currentLoadingState >= (int) LoadingState.TilesLoaded && !(tile is StateTile))
            {
                Metrics.TileUninstall tileUninstall = new Metrics.TileUninstall(tileId, instance, tileLocation);
            }
        }

        public Tile GetTile(int i)
        {
            // No bounds check; slot 0 and unfilled slots return null.
            return this._tiles[i];
        }

	#endregion

        //
        // Properties
        //
        internal ArrayList Activities {
            get {
                return this._activities;
            }
        }
        
        /// <summary>
        /// Causes all the activities in activities to terminate immediately
        /// </summary>
        internal void TerminateActivities() {
            // Each activity is taken off the list before Terminate, so finish callbacks that
            // remove themselves find nothing; Count is read on every pass, so activities added
            // during termination are ended too.
            while( this._activities.Count > 0 )
            {
                PActivity activity = (PActivity) this._activities[0];
                this._activities.RemoveAt( 0 );
                activity.Terminate( GARREREN.LORRILIO.PocketPiccolo.Activities.TerminationBehavior.TerminateAndFinishIfStepping );
            }
        }

        public void InitiateSync()
        {
            LOG.INFO("Sync Now: Initiating full sync...");
            LOG.INFO("Sync Now: Full sync initiated.");
        }

        public void InitiateSync(IStorageProvider node)
        {
            bool syncStarted = false;

            LOG.INFO(string.Format("Sync Now: initiating syncs containing or contained by {0}", node.Address));

            if (!syncStarted)
                LOG.INFO("Sync Now: no syncs specified on or under this node, and no syncs contain this node.");
        }

        internal PCanvas Canvas {
            get {
                // The control is itself the Piccolo canvas; this gives code a canvas-typed
                // reference.
                return this;
            }
        }

        internal ZoomSpaceLayer ZoomSpaceLayer {
            get {
                return this._zoomSpaceLayer;
            }
        }

        internal ZoneLayer ZoneLayer {
            get {
                return this._zoneLayer;
            }
        }

        internal FullLayer FullLayer {
            get {
                return this._fullLayer;
            }
        }

        internal PLayer ZeroMenuLayer {
            get {
                return this._zeroMenuLayer;
            }
        }

        internal ZoomSpaceView ActiveZoomSpaceView {
            get {
                // The Active*View properties return the top view cast to their type, or null when
                // the top is another kind or the stack is empty.
                if (this.ActiveView is ZoomSpaceView)
                    return (this.ActiveView as ZoomSpaceView);
                else
                    return null;
            }
        }

        internal ZoneView ActiveZoneView {
            get {
                if (this.ActiveView is ZoneView)
                    return (this.ActiveView as ZoneView);
                else
                    return null;
            }
        }

        internal FullView ActiveFullView {
            get {
                if (this.ActiveView is FullView)
                    return (this.ActiveView as FullView);
                else
                    return null;
            }
        }

        internal DetailView ActiveDetailView {
            get {
                if (this.ActiveView is DetailView)
                    return (this.ActiveView as DetailView);
                else
                    return null;
            }
        }

        internal DialogView ActiveDialogView {
            get {
                if (this.ActiveView is DialogView)
                    return (this.ActiveView as DialogView);
                else
                    return null;
            }
        }

        public int FocusPriority {
            get {
                return _focusPriority;
            }
            set {
                _focusPriority = value;
            }
        }

        internal string SearchEngineName {
            get {
                return this._searchEngineName;
            }
        }

        internal string SearchEngineURL {
            get {
                return this._searchEngineURL;
            }
        }

        public Size ScreenDim {
            get {
                return this._screenDim;
            }
        }

        public int NumTiles {
            get {
                return this._numTiles;
            }
        }

        public int ThumbCanvasHeight {
            get {
                return this._thumbCanvasHeight;
            }
        }

        public int ThumbCanvasWidth {
            get {
                return this._thumbCanvasWidth;
            }
        }

        public int QuarterCanvasWidth {
            get {
                return this._quarterCanvasWidth;
            }
        }

        public int QuarterCanvasHeight {
            get {
                return this._quarterCanvasHeight;
            }
        }

        public int FullCanvasWidth {
            get {
                return this._fullCanvasWidth;
            }
        }

        public int FullCanvasHeight {
            get {
                return this._fullCanvasHeight;
            }
        }

        public int FullCanvasSplitHeight {
            get {
                return this._fullCanvasSplitHeight;
            }
        }

        public int FullTileSponsorHeight {
            get {
                return this._fullSponsorHeight;
            }
        }

        public int ZoomSpaceHGap {
            get {
                return this._zoomspaceHGap;
            }
        }

        public int ZoomSpaceVGap {
            get {
                return this._zoomspaceVGap;
            }
        }

        public int ZoomSpaceHOffset {
            get {
                return this._zoomspaceHOffset;
            }
        }

        public int ZoomSpaceVOffset {
            get {
                return this._zoomspaceVOffset;
            }
        }

        public int ZoomspaceCenterHGap {
            get {
                return this._zoomspaceCenterHGap;
            }
        }

        public int ZoomspaceCenterVGap {
            get {
                return this._zoomspaceCenterVGap;
            }
        }

        public int ZoomSpaceZoneCols {
            get {
                return this._zoomspaceZoneCols;
            }
        }

        public int ZoomSpaceZoneRows {
            get {
                return this._zoomspaceZoneRows;
            }
        }

        public int NumZones {
            get {
                // 4 or 9, matching the grids set in InitUI.
                return _zoomspaceZoneCols * _zoomspaceZoneRows;
            }
        }

        public int ZoneHGap {
            get {
                return this._zoneHGap;
            }
        }

        public int ZoneVGap {
            get {
                return this._zoneVGap;
            }
        }

        internal Button ZeroMenu {
            get {
                return this._zeroMenu;
            }
        }

        internal ZZBitmap ZeroMenuImage {
            get {
                return this._zeroMenuImage;
            }
        }

        internal ZZBitmap ZeroMenuFocusedImage {
            get {
                return this._zeroMenuFocusedImage;
            }
        }

        internal ZZBitmap ZeroMenuInboxImage {
            get {
                return this._zeroMenuInboxImage;
            }
        }

        internal ZZBitmap ZeroMenuInboxFocusedImage {
            get {
                return this._zeroMenuInboxFocusedImage;
            }
        }

        internal void termsLink_onClick(ClientEventArgs args)
        {
            // During a transition the click is queued for replay; the page opens only while the
            // terms view or zero menu is on top.
            if (this.InTransition)
            {
                this.QueueEvent(new ClientEventHandler(termsLink_onClick), args);
                return;
            }

            if ((!(ActiveView is EULAView)) && (!(ActiveView is ZeroMenuView))) { return; }

            ClientUtil.LaunchBrowser(ClientUtil.CalculateCorpWebUrl("/html/mobile_tos.html"), false);
        }

        internal void privacyLink_onClick(ClientEventArgs args)
        {
            // Same queue-and-check pattern as termsLink_onClick, opening the privacy page.
            if (this.InTransition)
            {
                this.QueueEvent(new ClientEventHandler(privacyLink_onClick), args);
                return;
            }

            if ((!(ActiveView is EULAView)) && (!(ActiveView is ZeroMenuView))) { return; }

            ClientUtil.LaunchBrowser(ClientUtil.CalculateCorpWebUrl("/html/mobile_privacy.html"), false);
        }

        internal void eulaLink_onClick(ClientEventArgs args)
        {
            // Same pattern again, opening the license page.
            if (this.InTransition)
            {
                this.QueueEvent(new ClientEventHandler(eulaLink_onClick), args);
                return;
            }

            if ((!(ActiveView is EULAView)) && (!(ActiveView is ZeroMenuView))) { return; }

            ClientUtil.LaunchBrowser(ClientUtil.CalculateCorpWebUrl("/html/mobile_eula.html"), false);
        }
        #region Input Handling
        public bool EditingText {
            get { return _editingText; }
            set { _editingText = value; }
        }

        private void Canvas_MouseDown(object sender, MouseEventArgs e) {
            // Attached only on platforms other than Smartphone; a tap inside the zone view's
            // zero-menu button, edges included, gives it focus.
            if (ActiveView is ZoneView) {
                // The zero menu gets focus when clicked, but not using the mouse
                Button zeroMenu = (ActiveView as ZoneView).zoneNode.ZeroMenu;
                if (zeroMenu.Bounds.Left <= e.X)
                    if (e.X <= zeroMenu.Bounds.Right)
                        if (zeroMenu.Bounds.Top <= e.Y)
                            if (e.Y <= zeroMenu.Bounds.Bottom)
                                zeroMenu.requestFocus();
            }
        }

        /// <summary>
        /// Focus changes are passed on to AppState after the base handling.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            AppState.ControlLostFocus();
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            AppState.ControlGainedFocus();
        }

        protected override void OnKeyPress(KeyPressEventArgs e) {
            // Character 27 is Escape and acts as Back when at least two views are stacked. The
            // terms, account, login, progress and message views ignore it, as does a locked zone,
            // but the key is marked handled in every case.
            if (e.KeyChar == 27 && this._views.Count >= 2) {
                if (!(ActiveView is EULAView) && !(ActiveView is CreateAccountView)
                    && !(ActiveView is LoginView) && !(ActiveView is ProgressView)
                    && !(ActiveView is MessageView)) {
                    if (ActiveZoneView == null || !IsZoneLocked(ActiveZoneView.zoneNode.ZoneNum)) {
                        PopView();
                    }
                }
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }

        protected override void OnKeyUp(KeyEventArgs e) {
            if (PlatformDetector.Platform == Platform.PocketPC) {
                // On Pocket PC, releases of hardware keys are sent back to the system.
                FireHardwareKeyUp(e.KeyCode);
            }
            base.OnKeyUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
		    // Hardware keys are sent back to the system and kept from the active view; every other
		    // key goes to ProcessKey.
		    bool handled = true;
            if (PlatformDetector.Platform == Platform.PocketPC) {
                if (FireHardwareKeyDown(e.KeyCode))
                    handled = false;
            }
            if (handled)
                ProcessKey(e.KeyCode);
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Goes through OnKeyDown so injected keys take the same hardware-key path; it always
        /// returns true.
        /// </summary>
        public bool InjectKeyPress(Keys keyData) {
            OnKeyDown(new KeyEventArgs(keyData));
            return true;
        }


        internal bool InTransition {
            get { return _inTransition; }
            // Clearing the flag replays queued input in order. If a replayed event starts a new
            // transition, the loop stops and leaves the rest queued for the next time the flag
            // clears.
            set {
                _inTransition = value;
                if (!_inTransition) {
                    while (_eventQueue.Count > 0 && !_inTransition) {
                        object e = _eventQueue.Dequeue();
                        if (e is Keys) {
                            Keys key = (Keys)e;
                            LOG.DEBUG("Processing queued key event " + key.ToString());
                            ProcessKey(key);
                        } else if (e is QueuedPiccoloEvent) {
                            QueuedPiccoloEvent queue = (QueuedPiccoloEvent)e;
                            LOG.DEBUG("Processing queued Piccolo event");
                            queue.handler(queue.sender, queue.args);
                        } else if (e is QueuedClientEvent) {
                            QueuedClientEvent queue = (QueuedClientEvent)e;
                            LOG.DEBUG("Processing queued client event");
                            queue.handler(queue.args);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// More than three queued items, that is a fourth, terminates the running activities, which
        /// can bring the transition to an end sooner. The other two overloads do the same.
        /// </summary>
        internal void QueueEvent(Keys key) {
            LOG.DEBUG("Queueing key press " + key.ToString());
            _eventQueue.Enqueue(key);
            if (_eventQueue.Count > 3)
                TerminateActivities();
        }

        internal void QueueEvent(ClientEventHandler handler, ClientEventArgs args) {
            LOG.DEBUG("Queueing client event");
            _eventQueue.Enqueue(new QueuedClientEvent(handler, args));
            if (_eventQueue.Count > 3)
                TerminateActivities();
        }

        internal void QueueEvent(PInputEventHandler handler, object sender, PInputEventArgs args) {
            LOG.DEBUG("Queueing Piccolo event");
            _eventQueue.Enqueue(new QueuedPiccoloEvent(handler, sender, args));
            if (_eventQueue.Count > 3)
                TerminateActivities();
        }

        public void ProcessKey(Keys key) {
            LOG.DEBUG("Process Key: Got " + key.ToString());
            // While text is being edited, keys are dropped, not queued.
            if (_editingText)
                return;

            if (InTransition) {
                QueueEvent(key);
            } else {
                View view = ActiveView;
                if (view != null) {
                    LOG.DEBUG("Process Key: Handing " + key.ToString() + " to " + view.GetType().ToString());
                    view.KeyDown(key);
                }
            }
        }

        public void ProcessHotKey(int key) {
            // No null check: with an empty view stack this throws.
            ActiveView.HotKeyDown(key);
        }

        /// <summary>
        /// Holds a Piccolo handler with its sender and arguments until the InTransition setter
        /// replays them.
        /// </summary>
        private struct QueuedPiccoloEvent {
            internal PInputEventHandler handler;
            internal Object sender;
            internal PInputEventArgs args;

            internal QueuedPiccoloEvent(PInputEventHandler handler, object sender, PInputEventArgs args) {
                this.handler = handler;
                this.sender = sender;
                this.args = args;
            }
        }

        private struct QueuedClientEvent {
            internal ClientEventHandler handler;
            internal ClientEventArgs args;

            internal QueuedClientEvent(ClientEventHandler handler, ClientEventArgs args) {
                this.handler = handler;
                this.args = args;
            }
        }

        /// <summary>
        /// Text box used in dialogs; after a click it moves focus to the submit button of the
        /// dialog on top.
        /// </summary>
        internal class DialogTextBox : Text {
            private ValsaVioControl _clientControl;

            internal DialogTextBox( ValsaVioControl clientControl ) {
                _clientControl = clientControl;
            }

            protected override void DoAfterOnClick() {
                if (clientControl.ActiveView is DialogView) {
                    Button submit = (clientControl.ActiveView as DialogView).SubmitButton;
                    submit.requestFocus();
                }
            }
        }

		/// <summary>
		/// Handles the asynchronous Tile send operation, including all User notifications.
		/// </summary>
		internal class TileSendHandler {
			private const int PLACE_TILE_INTERVAL = 2000;

			private ValsaVioControl _clientControl;
			private string _tileId;
			private string _recipient;
			private string _message;
			private System.Windows.Forms.Timer _dialogTimer;
			/// <summary>
			/// Starts at -1 cast to the result type, so Success is false until SendComplete stores
			/// a real result.
			/// </summary>
			private MessageSenderService.ResultCode _sendResult = (MessageSenderService.ResultCode)(-1);
			private bool _poppedForm = false;
			private TileSendCompleted _callback;
			private string _waitingMessage = "Sending Tile...";
			private string _successMessage = "The Tile has been sent";
			private string _failureMessage = "There was an error sending the Tile.\n\nPlease try again";

			internal TileSendHandler(ValsaVioControl clientControl, string tileId, string recipient, string message,
                TileSendCompleted callback) {
				this._clientControl = clientControl;
				this._tileId = tileId;
                this._recipient = recipient;
                this._message = message;
				this._callback = callback;
			}

			internal bool Success {
				get { return _sendResult == MessageSenderService.ResultCode.SUCCESS; }
			}

			internal string WaitingMessage {
				set { _waitingMessage = value; }
			}

			internal string SuccessMessage {
				set { _successMessage = value; }
			}

			internal string FailureMessage {
				set { _failureMessage = value; }
			}

			/// <summary>
			/// Shows a waiting message, then hands the send to the network service manager; the
			/// result arrives later through SendComplete.
			/// </summary>
			internal void Send() {
				LOG.INFO("Sending Tile message for " + _tileId);

				MessageView mv = new MessageView(_clientControl, _waitingMessage, null);
				_clientControl.PushView(mv);

				MessageSenderService tileSender = new MessageSenderService((string)(ValsaVio.Client.Network.Network.HostUri + "SendTileMessage"),
                    _message,
					_recipient, _tileId, SendComplete);
				ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(tileSender);
			}

			/// <summary>
			/// Called from the network service; it stores the result and moves the user notice onto
			/// the UI work queue at priority 10.
			/// </summary>
			private void SendComplete(ValsaVio.Client.Network.MessageSenderService.ResultCode result) {
				_sendResult = result;
                LOG.INFO("Tile send for " + _tileId + (Success ? " succeeded" : " failed"));
				UIWorkQueue.Instance.AddTask(new UIWorkTask(10, new UIWorkTask.Task(NotifyUser)));
			}

			private void NotifyUser() {
				// Removes the waiting message before showing success or failure with a single OK
				// button.
				_clientControl.PopView();
				_clientControl.TerminateActivities();

				MessageView mv = new MessageView(_clientControl, Success ? _successMessage : _failureMessage,
                    new MessageView.MessageAcknowledged( MessageAcknowledged ));

                mv.AddButton( MessageView.ButtonTypes.Ok, true );

				_clientControl.PushView(mv);
			}

			/// <summary>
			/// After OK the message is popped and the optional callback gets the outcome.
			/// </summary>
			internal void MessageAcknowledged( Object sender, MessageView.ButtonTypes button ) {
				_clientControl.PopView();
				_clientControl.TerminateActivities();

				if (_callback != null)
					_callback( Success );
			}

            public delegate void TileSendCompleted(bool success);
		}

        internal class LoadTileTask : UIWorkTask {
            private ValsaVioControl _clientControl;
            private string _tileid;
            private int _num;
            private int _instanceNum;

            internal LoadTileTask( ValsaVioControl clientControl, Int32 priority,
                    string tileid, int num, int instanceNum ) : base(priority) {
                _clientControl = clientControl;
                _tileid = tileid;
                _num = num;
                _instanceNum = instanceNum;
                Name = "load_" + tileid;
            }

            #region UIWorkTask members

            /// <summary>
            /// When loading from storage fails, the tile is downloaded, and the download handler
            /// reports TilesLoaded later. On success the slot moves to TilesLoaded at once.
            /// </summary>
            public override void DoTask() {
                ValsaVio.Diagnostics.LOG.INFO("Loading tile " + _tileid);

                if (this._clientControl.LoadTile(_tileid, _num, _instanceNum)) {
                    ValsaVio.Diagnostics.LOG.INFO("Tile " + _tileid + " successfully loaded");
                    _clientControl.UpdateLoadingState(_num, LoadingState.TilesLoaded);
                } else {
                    ValsaVio.Diagnostics.LOG.INFO("Attempting to download tile " + _tileid + " from the server");
                    TileDownloadHandler downloadHandler = new TileDownloadHandler(_clientControl, _tileid, _num);
                    downloadHandler.StartDownload();
                }
            }

            #endregion
        }

        internal class InitializeTileTask : UIWorkTask {
            private ValsaVioControl _clientControl;
            private Tile _tile;
            private int _tileNum;

            internal InitializeTileTask( ValsaVioControl clientControl, Int32 priority, Tile t, string tileId, int tileNum )
                : base(priority) {
                _clientControl = clientControl;
                _tile = t;
                _tileNum = tileNum;
                Name = "onload_" + tileId;
            }

            #region UIWorkTask members

            /// <summary>
            /// If OnLoad throws, a broken-state placeholder takes the slot. TilesInitialized is
            /// reported in either case so startup loading can still finish.
            /// </summary>
            public override void DoTask() {
                ValsaVio.Diagnostics.LOG.INFO("Initializing tile " + _tile.id);
                try {
                    _tile.OnLoad();
                } catch (Exception e) {
                    ValsaVio.Diagnostics.LOG.WARN(e, "Failed to initialized tile " + _tile.id);
                    StateTile brokenTile = new StateTile(_clientControl, _tile.id, StateTile.Type.Broken);
                    _clientControl.AddTile(brokenTile, _tileNum);
                    brokenTile.Initialize();
                }
                _clientControl.UpdateLoadingState(_tileNum, LoadingState.TilesInitialized);
            }

            #endregion
        }

		/// <summary>
		/// Handles the asynchronous Tile download and installation.
		/// </summary>
		internal class TileDownloadHandler {
            /// <summary>
            /// A failed download or install is tried once more before Recover runs.
            /// </summary>
            private const int MAX_DOWNLOAD_ATTEMPTS = 2;

			/// <summary>
			/// Starts at -1 cast to the result type so Success is false until a result arrives.
			/// </summary>
			private TileReceiverService.ResultCode _downloadResult = (TileReceiverService.ResultCode)(-1);
            private int _downloadAttempts = 0;

			protected ValsaVioControl _clientControl;
			protected string _tileId;
            protected int _tileNum;

			internal TileDownloadHandler(ValsaVioControl clientControl, string tileId, int tileNum) {
				this._clientControl = clientControl;
				this._tileId = tileId;
                this._tileNum = tileNum;
			}

			internal bool Success {
				get { return _downloadResult == TileReceiverService.ResultCode.SUCCESS; }
			}

			protected virtual void PreprocessDownload() {
			}

			/// <summary>
			/// Each attempt suspends the store flusher, and each InstallTile resumes it once, so
			/// retries keep the suspend and resume counts paired.
			/// </summary>
			internal void StartDownload() {
                StoreFlusher.Suspend();
                PreprocessDownload();
				TileReceiverService tileDownloader = new TileReceiverService(_tileId, DownloadComplete);
				ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(tileDownloader);
			}

			/// <summary>
			/// Counts the attempt and moves installation onto the UI work queue at priority 200.
			/// </summary>
			private void DownloadComplete(ValsaVio.Client.Network.TileReceiverService.ResultCode result) {
				_downloadResult = result;
                _downloadAttempts++;
                LOG.INFO("Tile download for " + _tileId + (Success ? " succeeded" : " failed"));
				UIWorkQueue.Instance.AddTask(new UIWorkTask(200, new UIWorkTask.Task(InstallTile)));
			}

			private void InstallTile() {
                // Clear the tile store to prepare for the new tile
                StorageNode repositoryNode = ClientStore.Store.OpenTilespace(_tileId);
                repositoryNode.remove();
                repositoryNode = ClientStore.Store.OpenTilespace(_tileId);
				

				// Installation runs only for a successful download; a failed one has already been
				// retried or recovered inside PostprocessDownload.
				if (PostprocessDownload(Success)) {
                    bool tileLoaded = false;

                    LOG.INFO("Installing downloaded tile " + _tileId);
                    try {
                        _clientControl.RemoveTile(_tileNum);
                        // The old tile is removed and the new one loaded with instance -1, so
                        // LoadTile picks the next free instance number.
                        tileLoaded = _clientControl.LoadTile(_tileId, _tileNum, -1);
                    } catch (Exception e) {
                        LOG.WARN(e, "Error adding tile " + _tileId + ": " + e.Message);
                    }

					PostprocessInstall(tileLoaded);
				}
                StoreFlusher.Resume();
			}

			/// <summary>
			/// First failure: the result is reset and the download starts again. Second failure:
			/// _downloadAttempts is 2, which reaches the limit, so Recover runs. The return value
			/// tells InstallTile whether to install.
			/// </summary>
			protected virtual bool PostprocessDownload(bool success) {
				if (!success) {
                    // Retry the download a second time before giving up.
                    if (_downloadAttempts >= MAX_DOWNLOAD_ATTEMPTS) {
                        Recover();
                    } else {
                        _downloadResult = (TileReceiverService.ResultCode)(-1);
                        StartDownload();
                    }
				}
				return success;
			}

			/// <summary>
			/// Failed installs follow the same retry-then-Recover rule; a successful install
			/// reports TilesLoaded for the slot.
			/// </summary>
			protected virtual void PostprocessInstall(bool installed) {
				if (!installed) {
                    // If there was an error, retry the download and installation procedure
                    // a second time before giving up.
                    if (_downloadAttempts >= MAX_DOWNLOAD_ATTEMPTS) {
						Recover();
                    } else {
                        _downloadResult = (TileReceiverService.ResultCode)(-1);
                        StartDownload();
                    }
				} else {
                    _clientControl.UpdateLoadingState(_tileNum, LoadingState.TilesLoaded);
                }
			}

			/// <summary>
			/// Reports TilesLoaded, puts a broken-state placeholder in the slot and then reports
			/// TilesInitialized, so the startup state machine can still complete.
			/// </summary>
			private void Recover() {
                _clientControl.UpdateLoadingState(_tileNum, LoadingState.TilesLoaded);
				try {
					Tile t = new StateTile(_clientControl, _tileId, StateTile.Type.Broken);
					_clientControl.AddTile(t, _tileNum);
					t.Initialize();
				} catch (Exception ex) {
					LOG.WARN(ex, "Error adding tile _Error: "+ex.Message);
				}
                _clientControl.UpdateLoadingState(_tileNum, LoadingState.TilesInitialized);
			}
		}

        /// <summary>
        /// Handles the asynchronous Tile metadata download.
        /// </summary>
        internal class TileMetadataDownloadHandler {
            /// <summary>
            /// Starts at -1 cast to the result type, so Success reads false until DownloadComplete
            /// runs.
            /// </summary>
            private TileMetadataReceiverService.ResultCode _downloadResult = (TileMetadataReceiverService.ResultCode)(-1);

            protected ValsaVioControl _clientControl;
            protected TileMetadataDownloadCompleted _callback;
            protected string _tileId;
            protected string _messageId;

            internal TileMetadataDownloadHandler(ValsaVioControl clientControl, string tileId,
                    TileMetadataDownloadCompleted callback) {
                this._clientControl = clientControl;
                this._tileId = tileId;
                this._callback = callback;
            }

            internal bool Success {
                get { return _downloadResult == TileMetadataReceiverService.ResultCode.SUCCESS; }
            }

            /// <summary>
            /// Requests metadata for the tile with the user's id; the reply comes back through
            /// DownloadComplete.
            /// </summary>
            internal void StartDownload() {
                TileMetadataReceiverService tileDownloader = new TileMetadataReceiverService(_tileId, 
                        ClientStore.Store.Zzid, DownloadComplete);
                ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(tileDownloader);
            }

            /// <summary>
            /// Keeps the result and message id, then moves the callback onto the UI work queue at
            /// priority 200.
            /// </summary>
            private void DownloadComplete(ValsaVio.Client.Network.TileMetadataReceiverService.ResultCode result,
                    string messageId) {
                _downloadResult = result;
                _messageId = messageId;
                LOG.INFO("Tile metadata download for " + _tileId + (Success ? " succeeded" : " failed"));
                UIWorkQueue.Instance.AddTask(new UIWorkTask(200, new UIWorkTask.Task(ProcessTileMetadata)));
            }

            private void ProcessTileMetadata() {
                if (_callback != null) {
                    _callback(_clientControl, Success, _messageId);
                }
            }

            public delegate void TileMetadataDownloadCompleted(ValsaVioControl clientControl, bool success,
                string messageId);
        }

        internal enum Direction {
            Up, Down, Left, Right
        }

        /// <summary>
        /// The order matters: UpdateLoadingState compares states by integer value (0 to 4), and
        /// CalculateLoadingProgress adds these values up.
        /// </summary>
        internal enum LoadingState: int {
            TilesLoading  ,
            TilesLoaded   ,
            TilesInitialized ,
            AdsSyncd      ,
            Complete      ,
        }

        /// <summary>
        /// Screen sizes the control can be built with and resized to through UpdateSceneGraph.
        /// </summary>
        public enum ScreenResolutions : int {
            SR240x240,
            SR240x320,
            SR320x240,
        }

        #endregion

        /// <summary>
        /// Starts the app after terms and login; it works only on its first call. When an upgrade
        /// is already waiting, only the upgrade prompt is shown and tiles are not loaded.
        /// </summary>
        internal void CompleteInitialization() {
            if (!_initialized) {
                _initialized = true;
                if(PlatformDetector.Platform != Platform.Smartphone)
                    this.Canvas.MouseDown += new MouseEventHandler(Canvas_MouseDown);

                // Set up the upgrade manager to start after everything else's loaded
                UpgradeManager.Create(upgrade_available);

                // If we're in a self-pending upgrade, just tell the user about it
                if (UpgradeManager.UpgradeWaiting) 
                {
                    upgrade_available(this);
                }
                else
                {
                    // The first-run flag must be set before ShowProgress, because
                    // GetProgressMessages picks its message folder from it.
                    _firstRun = Metrics.CreateInstallMetricIfNeeded();
                    // Show the progress view while the tiles are being loaded
                    ShowProgress();
                    Metrics.Start();

                    if (_firstRun)
                        CleanupStore();

                    LoadTilesBackground();

                    // Caches the zoom-space drawing while the tile load tasks are still queued.
                    this.ZoomSpaceLayer.ZoomSpaceView.CacheRepresentation();
                }
            } else {
                ValsaVio.Diagnostics.LOG.INFO("Attempting to complete initialization multiple times.");
            }
        }

	#region Notification Mechanism
        private void ShowEULA() {
            EULAView view = new EULAView(this);
            this.PushView(view);
        }

        internal void AccountCreated() {
            // Try to log in using the bootstrap
            string bootstrapFile = @"\My Documents\zzid.txt";
            
            // A bootstrap file whose first two lines are an id and a password triggers a silent
            // login. Without it, or with fewer than two lines, the create-account view is popped
            // and the login view shown.
            if (File.Exists(bootstrapFile)) {
                TextReader bootstrap = new StreamReader(bootstrapFile);

                string zzid = bootstrap.ReadLine();
                string password = bootstrap.ReadLine();

                if (zzid != null && password != null) {
                    LoginService login = new LoginService(zzid,
                        password, SilentLoginComplete);

                    ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(login);
                    return;
                }
            }

            PopView(); // pop the create account view
            TerminateActivities();
        
            ShowLogin();
        }

		internal void EULAAccepted() {
			bool anonymous = false;

            // Pop the EULA view first
			PopView();
			TerminateActivities();

			// A non-null anonymous flag in the store is cast to bool; anonymous users get a
			// waiting message and a login with no credentials.
			IStorageProvider anonymousProvider = ClientStore._Root.OpenKey("/user/anonymous");
			if (anonymousProvider.Value != null)
				anonymous = (bool) anonymousProvider.Value;

			if (anonymous) {
				MessageView mv = new MessageView(this, LoginNode._waiting, null);
				PushView(mv);

				LoginService login = new LoginService(null, null, AnonymousLoginComplete);
				ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(login);
			} else {
                ShowCreateAccount();
			}
		}

        internal void EULADeclined() {
            this.Exit();
        }

        public void AnonymousLoginComplete(object sender, LoginService.LoginCompletedArgs args) {
            // On success LoginComplete pops the waiting message; any other status replaces it with
            // a Retry/Cancel message.
            switch (args.Status) {
				case System.Net.HttpStatusCode.OK: {
					LoginComplete();
					break;
				}
				default: {
					PopView();
					TerminateActivities();

					MessageView mv = new MessageView(this, LoginNode._serverUnavailable, new MessageView.MessageAcknowledged(AnonymousLoginFailureAcknowledged));
                    mv.AddButton( MessageView.ButtonTypes.Retry, true );
                    mv.AddButton( MessageView.ButtonTypes.Cancel, false );

					PushView(mv);
					break;
				}
			}
        }

        private void AnonymousLoginFailureAcknowledged( Object sender, MessageView.ButtonTypes button ) {
            // Retry calls EULAAccepted again, whose first PopView here removes the failure
            // message. Cancel exits, and any other button fails a constraint.
            switch ( button ) {
                case MessageView.ButtonTypes.Retry:
                    this.EULAAccepted();
                    break;

                case MessageView.ButtonTypes.Cancel:
                    this.Exit();
                    break;

                default:
                    CONSTRAINT.FAIL( "Anonymous Login Failure: Invalid button Id returned (" + button + ")" );
                    break;
            }
        }

        public void SilentLoginComplete(object sender, LoginService.LoginCompletedArgs args) {
            // Any status other than OK pops the view on top and falls back to the login view.
            switch (args.Status) {
                case System.Net.HttpStatusCode.OK:
                    LoginComplete();
                    break;

                default:
                    PopView();
                    TerminateActivities();

                    this.ShowLogin();
                    break;
            }
        }

        /// <summary>
        /// Flag used to determine if we're exiting or not. DXShell uses this information to terminate its download thread.
        /// </summary>
        public static bool IsExiting {
            get { return _exiting; }
        }

        /// <summary>
        /// Sets the exiting flag, shows a goodbye message and leaves the application one second
        /// later, so the message can be drawn first.
        /// </summary>
        public void Exit() {
            // Set the controls exiting flag to true
            _exiting = true;

            // Show the exit dialog
            MessageView mv = new MessageView(this, "Thanks for using Welreto.\nSee you next time!", null);
            this.PushView(mv);

            // Cause the timer callback to execute within a second
            _exitTimer = new System.Windows.Forms.Timer();
            _exitTimer.Interval = 1000;
            _exitTimer.Tick += new EventHandler(exitTimer_Tick);
            _exitTimer.Enabled = true;
        }

        internal void exitTimer_Tick(Object sender, System.EventArgs e) {
            // Make sure the timer doesn't fire again
            _exitTimer.Enabled = false;
            // Terminate the application
            Application.Exit();
        }

        private void ShowCreateAccount() {
            CreateAccountView view = new CreateAccountView(this);
            this.PushView(view);
        }

        private void ShowLogin() {
            LoginView view = new LoginView(this);
            this.PushView(view);
        }

        internal void LoginComplete() {
			// Pops the waiting or login view, starts banner downloads, completes initialization
			// and marks the inbox as unread.
			PopView();
			TerminateActivities();

			ProcessDownloadedChrome();

			CompleteInitialization();

			ZeroMenuUnreadInboxMessages = true;
		}


        internal void LoginCanceled()
        {
            this.Exit();
        }

        /// <summary>
        /// Puts up the progress view that loads progress message from the store, and animates
        /// its progress indicator as the user waits.
        /// </summary>
        internal void ShowProgress() {
            // Messages and the rotate interval come from the store; the interval is in seconds and
            // multiplied by 1000, so 25 gives 25000.
            int interval = 0; // The interval used to display progress messages
            this._loadProgress = new ProgressView(this);
            ArrayList progressMessages = GetProgressMessages(out interval);
            _loadProgress.Messages = progressMessages;
            _loadProgress.ProgressLabel = "Loading...";
            _loadProgress.ShowPercentage = true;
            _loadProgress.RotateInterval = interval * 1000; // messages rotate every n seconds
            _loadProgress.RotateMessages = true;
            _loadProgress.PauseOnExit = 2000;
            // Unattended mode and the UI queue animation are turned on here and turned off again
            // in TileOnLoadComplete.
            UserNotifications.EnterUnattendedMode();
            AppState.StartUIQueue();
            PushView(_loadProgress);
        }

        private void ProcessDownloadedChrome() {
            // Each banner URL present in the store starts its own asynchronous GET; the request
            // tag carries the store path where the image will go.
            IStorageProvider node = ClientStore._Root.FindKey("/user/chrome/zoneview/leftbanner/url");
            if (node != null) {
                string url = node.Value as string;
                if (url != null) {
                    WelretoXMLHttpRequest request = new WelretoXMLHttpRequest(null);
                    request.onSucceeded += new ClientEventHandler(ChromeDownloadCompletedCallback);
                    request.onFailed += new ClientEventHandler(ChromeDownloadCompletedCallback);
                    request.tag = "UI/Common/zoneview-left-banner";
                    request.open(request.GET, url, true);
                    request.send();
                }
            }
            node = ClientStore._Root.FindKey("/user/chrome/zoneview/rightbanner/url");
            if (node != null) {
                string url = node.Value as string;
                if (url != null) {
                    WelretoXMLHttpRequest request = new WelretoXMLHttpRequest(null);
                    request.onSucceeded += new ClientEventHandler(ChromeDownloadCompletedCallback);
                    request.onFailed += new ClientEventHandler(ChromeDownloadCompletedCallback);
                    request.tag = "UI/Common/zoneview-right-banner";
                    request.open(request.GET, url, true);
                    request.send();
                }
            }
        }

        private void ChromeDownloadCompletedCallback(ClientEventArgs args) {
            WelretoXMLHttpRequest request = args.sender as WelretoXMLHttpRequest;
            switch (request.status) {
                case (short)System.Net.HttpStatusCode.OK: {
                    string dmNode = request.tag as string;
                    IStorageProvider node;
                    if (dmNode != null) {
                        node = ClientStore._Root.OpenKey(dmNode);
                        // The path becomes a file name: "UI/Common/zoneview-left-banner" becomes
                        // "UI/Common/zoneview_left_banner.png", and GetFileName later keeps
                        // "zoneview_left_banner.png".
                        dmNode = dmNode.Replace("-", "_") + ".png";
                        Storage._SetStorageHint(node, dmNode);

                        //image providers can just store the image stream itself
                        node.Type = "bitmap";
                        node.Value = new ZZBitmap(request.responseStream);

                        // Now write that downloaded stream onto the file system
                        string storageDir = Storage._GetNodeStaticBaseDir(node);
                        string destFile = System.IO.Path.Combine( storageDir, System.IO.Path.GetFileName(dmNode));

                        // Make sure the storage directory we want to write to exists
                        if (!Directory.Exists(storageDir))
                            Directory.CreateDirectory(storageDir);

                        if (File.Exists(destFile)) {
                            File.Delete(destFile);
                        }
                        PathUtil.WriteStreamToFile(request.responseStream, destFile);
                    }
                    // Either banner arriving reloads both banners in every zone.
                    RebuildDownloadedChrome();

                    break;
                }
                default:
                    // A non-OK status is only logged; the banners are left as they were.
                    LOG.INFO("Chrome Download: Failed to download " + request.url);
                    break;
            }
        }

        private void RebuildDownloadedChrome() {
            int maxZone = ZoomSpaceZoneCols * ZoomSpaceZoneRows;
            // Calls both banner loaders on every zone node, 4 or 9 of them.
            for (int zoneNum = 1; zoneNum <= maxZone; ++zoneNum) {
                ZoneNode node = GetZoneNode(zoneNum);
                node.LoadLeftBanner();
                node.LoadRightBanner();
            }
        }

        /// <summary>
        /// Reads message1, message2 and so on until the first missing key; if message1 and message2
        /// exist but message3 does not, two messages are returned. The interval defaults to 25 when
        /// the store gives none.
        /// </summary>
        internal ArrayList GetProgressMessages(out int rotateInterval) {
            ArrayList v = new ArrayList();
            string folder = _firstRun ? "/first-time-progress/" : "/subsequent-progress/";
            IStorageProvider messageCountLocation = ClientStore._Root.FindKey(folder + "rotate-interval");
            rotateInterval = 25; // rotate messages every 25s; default value
            if (messageCountLocation != null)
                rotateInterval = (int)messageCountLocation.Value;
            for (int i = 1; true; i++) {
                messageCountLocation = ClientStore._Root.FindKey(folder + "message" + (v.Count + 1));
                if (messageCountLocation != null)
                    v.Add(messageCountLocation.Value.ToString());
                else
                    break;
            }
            return v;
        }

        internal void upgrade_available(object sender) {
            // Shows the upgrade text with Install as the default button and Close as the second.
            MessageView mv = new MessageView(this, UpgradeManager.UpgradeDisplayText, new MessageView.MessageAcknowledged(upgrade_acknowledged));
            mv.AddButton( MessageView.ButtonTypes.Install, true );
            mv.AddButton( MessageView.ButtonTypes.Close, false );
            this.PushView(mv);
        }

        internal void upgrade_acknowledged( Object sender, MessageView.ButtonTypes button ) {
            this.PopView();
            this.TerminateActivities();

            // Close quits the app. Install shows a closing notice and starts the upgrade four
            // seconds later, from installUpgradeTimer_Tick.
            switch ( button ) {
                case MessageView.ButtonTypes.Close:
		            this.Exit();
                    break;

                case MessageView.ButtonTypes.Install:
                    MessageView mv = new MessageView(this, "Closing Welreto to\ninstall the upgrade...", null);
                    this.PushView(mv);
                    _installUpgradeTimer = new System.Windows.Forms.Timer();
                    _installUpgradeTimer.Interval = 4000;
                    _installUpgradeTimer.Tick += new EventHandler(installUpgradeTimer_Tick);
                    _installUpgradeTimer.Enabled = true;
                    break;
            }
        }

        internal void installUpgradeTimer_Tick(Object sender, System.EventArgs e) {
            _installUpgradeTimer.Enabled = false;
            // The pending upgrade's location must be in the store; the upgrade starts
            // asynchronously and reports through upgrade_started.
            IStorageProvider p = ClientStore._Root.FindKey("/upgrade/location");
            CONSTRAINT.REQUIRE(p != null, "Unable to find pending upgrade location");
            UpgradeStub.StartUpgradeAsync(p.Value as string, upgrade_started);
        }

        internal void upgrade_started(Boolean ready) {
            UpgradeStub.SignalExit();
            // Called on the upgrade thread: the exit builds a view and a timer on the UI thread.
            this.Invoke(new ClientUtil.MethodInvoker(this.Exit));
        }
	#endregion

	#region Views

        internal static StorageNode Store {
            get { return ClientStore.Root; }
        }

        internal TabControl ZeroMenuTabControl {
            get { return _zeroMenuTabControl; }
            set { _zeroMenuTabControl = value; }
        }

        internal string StoreUIZoomSpaceRes {
            get { return this._store_ui_zoomspace_res; }
        }

        internal string StoreUIZoneNodeRes {
            get { return this._store_ui_zone_res; }
        }

        internal string StoreUIFullRes {
            get { return this._store_ui_full_res; }
        }

        internal string StoreUICommonRes {
            get { return this._store_ui_common_res; }
        }

        internal InboxReceiverService InboxService {
            get {
                // The getter starts the inbox service if startup has not started it yet.
                if (_inboxService == null)
                    LoadInboxMessages();
                return _inboxService;
            }
            set { _inboxService = value; }
        }

        internal string BuildInfoDescription {
            get { return _buildInfoDescription; }
        }

        public void ControlClosing() {
            if (_tiles != null) {
                // Every tile still held gets OnUnload; empty slots are skipped.
                foreach (Tile tile in _tiles) {
                    if (tile != null)
                        tile.OnUnload();
                }
            }
        }

        internal static AdManager ClientAdManager {
            get { return AdManager.SingletonAdManager; }
        }

        internal void PushView(View view) {
            LOG.DEBUG("Pushing " + view.ToString());
            // A push during a running transition first ends its animations; the new view's Go
            // receives the previous top, which is null for the first view.
            if (InTransition)
                TerminateActivities();
            InTransition = true;

            View previousView = null;
            if (_views.Count > 0)
                previousView = (View)_views.Peek();
            _views.Push(view);
            view.Go(previousView);
            LOG.DEBUG("Done pushing " + view.ToString());
        }

        internal void PopView() {
            // Only starts the top view's Leave; the view itself is taken off the stack by
            // PopViewImpl.
            CONSTRAINT.REQUIRE(_views.Count >= 2, "Can't pop last view");
            LOG.DEBUG("Popping " + _views.Peek().ToString());
            if (InTransition)
                TerminateActivities();
            InTransition = true;
            ActiveView.Leave();
        }

        internal View PopViewImpl() {
            // Removes the top view from the stack and returns it.
            View view = (View)_views.Pop();
            LOG.DEBUG("Done Popping " + view.ToString());
            return view;
        }

        internal View ActiveView {
            get {
                if (_views == null) {
                    LOG.INFO("BUG: View stack is NULL");
                    return null;
                } else if (_views.Count == 0) {
                    LOG.INFO("BUG: View stack is empty");
                    return null;
                } else {
                    return (View)_views.Peek();
                }
            }
        }

        internal View NextView {
            get {
                // The stack enumerator yields from the top down, so two MoveNext calls land on the
                // view just under the top; fewer than two views gives null.
                if (_views == null || _views.Count < 2)
                    return null;

                IEnumerator viewEnumerator = _views.GetEnumerator();
                for (int i = 0; i < 2; ++i)
                    viewEnumerator.MoveNext();
                return (View)viewEnumerator.Current;
            }
        }
	#endregion

	#region Nodes
        /// <summary>
        /// Sets up the camera's layers for the zoom space, zone, full and zero menu views.
        /// </summary>
        private void CreateLayers() {
            // Clear the default layer
            this.Canvas.Root.RemoveChild(this.Canvas.Layer);
            // The canvas's default layer is removed from both the root and the camera before the
            // four layers are added; only the zoom-space layer starts visible and pickable.
            this.Canvas.Camera.RemoveLayer(0);

            this._zoomSpaceLayer = new ZoomSpaceLayer(this);
            ClientUtil.SetVisibleAndPickable(this.ZoomSpaceLayer, true);
            this.Canvas.Root.AddChild(this.ZoomSpaceLayer);
            this.Camera.AddLayer(this.ZoomSpaceLayer);

            this._zoneLayer = new ZoneLayer();
            ClientUtil.SetVisibleAndPickable(this.ZoneLayer, false);
            this.Canvas.Root.AddChild(this.ZoneLayer);
            this.Camera.AddLayer(this.ZoneLayer);

            this._fullLayer = new FullLayer();
            ClientUtil.SetVisibleAndPickable(this.FullLayer, false);
            this.Canvas.Root.AddChild(this.FullLayer);
            this.Camera.AddLayer(this.FullLayer);

            this._zeroMenuLayer = new PLayer();
            ClientUtil.SetVisibleAndPickable(this.ZeroMenuLayer, false);
            this.Canvas.Root.AddChild(this.ZeroMenuLayer);
            this.Camera.AddLayer(this.ZeroMenuLayer);
        }

		#endregion

        #region Loading Indicator

        /// <summary>
        /// In the zoom-space view every thumbnail of every zone is checked; in a zone view only its
        /// four quarters. Passing false clears all indicators without reading the tiles.
        /// </summary>
        internal void UpdateWaitingOnNetwork(bool possiblyWaiting) {
            if (ActiveView is ZoomSpaceView) {
                int numTiles = _zoomspaceZoneCols * _zoomspaceZoneRows;
                for (int z = 1; z <= numTiles; ++z) {
                    for (int q = 1; q <= 4; ++q) {
                        bool isWaiting = false;
                        if (possiblyWaiting) {
                            ZoomSpaceNode zoom = GetZoomSpaceNode(z);
                            Canvas canvas = zoom.GetThumbCanvas(q);
                            isWaiting = canvas.tile.WaitingOnNetwork;
                        }
                        UpdateWaitingOnNetworkImpl(z, q, isWaiting);
                    }
                }
            } else if (ActiveView is ZoneView) {
                for (int q = 1; q <= 4; ++q) {
                    bool isWaiting = false;
                    if (possiblyWaiting) {
                        Tile tile = ActiveZoneView.zoneNode.GetQuarterCanvas(q).tile;
                        isWaiting = tile.WaitingOnNetwork;
                    }
                    UpdateWaitingOnNetworkImpl(ActiveZoneView.zoneNode.ZoneNum, q, isWaiting);
                }
            }
        }

        /// <summary>
        /// Sets one quadrant's indicator on the node of whichever of the two views is on top; other
        /// views change nothing.
        /// </summary>
        internal void UpdateWaitingOnNetworkImpl(int zoneNum, int quartile, bool waiting) {
            if (ActiveView is ZoomSpaceView) {
                ZoomSpaceNode node = GetZoomSpaceNode(zoneNum);
                node.SetWaitingOnNetwork(quartile, waiting);
            } else if (ActiveView is ZoneView) {
                ActiveZoneView.zoneNode.SetWaitingOnNetwork(quartile, waiting);
            }
        }

        #endregion

        /// <summary>
        /// Shifts the view 15 percent in the given direction and back while a task finishes; with a
        /// view 240 wide, a Left bounce moves X by 36.
        /// </summary>
        internal void Bounce(ValsaVioControl.Direction dir, string taskName) {
            //bounces the view after something's not done loading
            //after n seconds, we want to bounce the canvas back
            TerminateActivities();

            //put on the wait cursor
            ClientUtil.ShowWaitCursor();

            RectangleF bounds = Camera.ViewBounds;

            switch (dir) {
                case ValsaVioControl.Direction.Left:
                    bounds.X -= bounds.Width * .15f;
                    break;
                case ValsaVioControl.Direction.Right:
                    bounds.X += bounds.Width * .15f;
                    break;
                case ValsaVioControl.Direction.Up:
                    bounds.Y -= bounds.Height * .15f;
                    break;
                case ValsaVioControl.Direction.Down:
                    bounds.Y += bounds.Height * .15f;
                    break;
            }

            // make sure to hold off on the bounce until the loading's complete
            UIWorkQueue.Instance.EnsureTaskIsCompleted(taskName);

            //move to the other location, and back
            PMatrix matrix = Camera.ViewMatrix;

            // Both animations last 150 and are tracked in Activities so TerminateActivities can
            // cut them short.
            PActivity bounceAway = Camera.AnimateViewToPanToBounds(bounds, 150);
            bounceAway.ActivityFinished = new ActivityFinishedDelegate(BounceActivityFinishedCallback1);
            Activities.Add(bounceAway);
            PActivity bounceBack = Camera.AnimateViewToMatrix(matrix, 150);
            bounceBack.ActivityFinished =
                new ActivityFinishedDelegate(BounceActivityFinishedCallback2);
            // The return animation is taken out of the scheduler, added back and chained with
            // StartAfter, so it runs only after the outward move ends.
            Root.ActivityScheduler.RemoveActivity(bounceBack);
            Root.ActivityScheduler.AddActivity(bounceBack, true);
            bounceBack.StartAfter(bounceAway);
            Activities.Add(bounceBack);
        }

        private void BounceActivityFinishedCallback1(PActivity activity) {
            Activities.Remove(activity);
        }

        /// <summary>
        /// The second animation ending hides the wait cursor and clears InTransition, which replays
        /// any queued input.
        /// </summary>
        private void BounceActivityFinishedCallback2(PActivity activity) {
            Activities.Remove(activity);
            ClientUtil.HideWaitCursor();
            InTransition = false;
        }

        internal void ShowSearch() {
            // Works only from a full or detail view; the tile's own engine name overrides the
            // configured one.
            if (!(ActiveView is FullView) && !(ActiveView is DetailView))
                return;

            Tile t = (ActiveView is FullView) ? ActiveFullView.fullNode.Tile : ActiveDetailView.detailCanvas.tile;

            _searchCanvas = new Canvas(t);
            Hashtable vars = new Hashtable();
            vars["horizontal-align"] = "center";
            _searchCanvas.setLayout( ValsaVio.Client.Layout.vertical, vars);

            _searchCanvas.id = "searchcanvas";

            string engineName = (t.searchEngineName != null) ? t.searchEngineName : _searchEngineName;

            Text label = new Text("Search " + engineName + " for:");
            label.textColor = new ValsaVio.Client.WrappedTypes.Color(255, 255, 255);
            _searchCanvas.AppendChildImpl(label);

            // The search box is kept in a field because SearchEventHandler reads its text after
            // the dialog is submitted.
            _searchBox = new DialogTextBox(this);
            _searchBox.id = "searchBox";
            _searchBox.editable = true;
            _searchBox.width = 216;
            _searchBox.height = 22;
            _searchCanvas.AppendChildImpl(_searchBox);

            _searchCanvas.defaultUpperFocusId = "searchBox";

            t.showDialog(_searchCanvas, "Go", SearchEventHandler);
        }

        internal void ShowP2P() {
            if (!(ActiveView is FullView) && !(ActiveView is DetailView))
                return;

            // Opens the send dialog for the tile in the full or detail view on top; from any other
            // view it does nothing.
            Tile t = (ActiveView is FullView) ? ActiveFullView.fullNode.Tile : ActiveDetailView.detailCanvas.tile;

            ShowP2P(t, t.id);
        }

        internal void ShowP2P(string tile_id, ZeroMenuNode node) {
            // The zero-menu path opens a separate send view instead of a tile dialog.
            this.PushView(new SendTileView(this,node,tile_id));
        }

        internal void ShowP2P(Tile tile, string tile_id) {
            buildP2PCanvas(tile, tile_id);

            tile.showDialog(_p2pCanvas, "Send", P2PEventHandler);
        }

        /// <summary>
        /// Builds the send dialog and keeps the tile id and both text boxes in fields, because
        /// P2PEventHandler reads them when Send is pressed.
        /// </summary>
        internal void buildP2PCanvas(Tile tile, string tile_id) {
            _p2pTileID = tile_id;
            
            _p2pCanvas = new Canvas(tile);
            Hashtable vars = new Hashtable();
            vars["horizontal-align"] = "center";
            _p2pCanvas.setLayout( ValsaVio.Client.Layout.vertical, vars);

            _p2pCanvas.id = "searchcanvas";

            string engineName = (tile != null && tile.searchEngineName != null) ? tile.searchEngineName : _searchEngineName;

            Text label = new Text("Send tile to:");
            label.textColor = new ValsaVio.Client.WrappedTypes.Color(255, 255, 255);
            _p2pCanvas.AppendChildImpl(label);

            _p2pAddressBox = new Text();
            _p2pAddressBox.text = "Enter email or phone number";
            _p2pAddressBox.editable = true;
            _p2pAddressBox.width = 216;
            _p2pAddressBox.height = 22;
            _p2pCanvas.AppendChildImpl(_p2pAddressBox);

            Group grouping = new Group();
            grouping.setLayout(ValsaVio.Client.Layout.horizontal);

            Text or = new Text("or ");
            or.textColor = new ValsaVio.Client.WrappedTypes.Color(255, 255, 255);
            grouping.AppendChildImpl(or);
        

            Text picker = new Text("select recipient from Contacts");
            picker.textColor = new ValsaVio.Client.WrappedTypes.Color(255, 255, 255);
            picker.focusedTextColor = new ValsaVio.Client.WrappedTypes.Color(150, 200, 0);
            picker.focusedBackground = null;
            if (tile is ZZMLTile)
                picker.font = (tile as ZZMLTile).host.underlineFont;
            picker.focusable = true;
            picker.onClick += new ClientEventHandler(t3_onClick);
            grouping.AppendChildImpl(picker);
            _p2pCanvas.AppendChildImpl(grouping);
            
            Text blank = new Text(" ");
            blank.textColor = new ValsaVio.Client.WrappedTypes.Color(255, 255, 255);
            _p2pCanvas.AppendChildImpl(blank);

            Text message = new Text("Tile message:");
            message.textColor = new ValsaVio.Client.WrappedTypes.Color(255, 255, 255);
            _p2pCanvas.AppendChildImpl(message);

            _p2pMessageBox = new DialogTextBox(this);
            _p2pMessageBox.text = "Check out this cool tile!";
            _p2pMessageBox.editable = true;
            _p2pMessageBox.width = 216;
            _p2pMessageBox.height = 40;
            _p2pCanvas.AppendChildImpl(_p2pMessageBox);

            _p2pAddressBox.id = "p2pAddressBox";
            _p2pMessageBox.id = "p2pMessageBox";

            // Focus starts on the address box and moves to the message box after the address is
            // entered.
            _p2pCanvas.defaultUpperFocusId = "p2pAddressBox";
            _p2pAddressBox.focusAfterUseId = "p2pMessageBox";

        }

        /// <summary>
        /// Opens the device contact picker. A mobile number is preferred over the first email, and
        /// a contact with neither puts a notice in the address box.
        /// </summary>
        void t3_onClick(ClientEventArgs args)
        {
            ChooseContactDialog picker = new ChooseContactDialog();
            picker.ChooseContactOnly = true;             
            picker.HideNew = true;
            picker.Title = "Send tile to:";
            DialogResult result = picker.ShowDialog();
            if (result == DialogResult.OK)
            {
                Contact contact = picker.SelectedContact;
                if (contact.MobileTelephoneNumber != null && contact.MobileTelephoneNumber != "")
                {
                    string phoneNum = contact.MobileTelephoneNumber;
                    System.Text.StringBuilder numbers = new System.Text.StringBuilder();
                    // Only digits are kept; exactly 10 digits get a leading 1, so "(555) 123-4567"
                    // becomes "15551234567".
                    foreach (Char c in phoneNum)
                    {
                        if (Char.IsDigit(c))
                            numbers.Append(c);
                    }
                    if (numbers.Length == 10)
                        numbers.Insert(0, "1"); // Stick a "1" in front of it, since all we had was the area code
                    _p2pAddressBox.text = numbers.ToString();
                    _p2pAddressBox.requestFocus();
                }
                else if (contact.Email1Address != null && contact.Email1Address != "")
                {
                    _p2pAddressBox.text = contact.Email1Address;
                    _p2pAddressBox.requestFocus();
                }
                else
                {
                    _p2pAddressBox.text = "No phone # or email";
                    _p2pAddressBox.requestFocus();
                }
            }
        }

        private void SearchEventHandler(ClientEventArgs args) {
            Tile t = ActiveDialogView.dialogCanvas.tile;

            // The tile's URL overrides the configured one; extra terms are trimmed and appended
            // after a space, so "pizza" with "  nearby " becomes "pizza nearby" before URL
            // encoding.
            string baseUrl = (t.searchEngineURL != null) ? t.searchEngineURL : _searchEngineURL;
            string extra = t.searchExtraTerms;
            string q = _searchBox.text;

            if (extra != null)
                q += " " + extra.Trim();

            // The dialog is popped before the browser opens, and the dialog fields are cleared
            // afterwards.
            PopView();
            ClientUtil.LaunchBrowser(baseUrl + ValsaVio.Client.Network.Network.UrlEncode(q));

            _searchCanvas = null;
            _searchBox = null;
        }

        private void P2PEventHandler(ClientEventArgs args) {
            // The dialog is popped, then the handler shows its own waiting and result messages.
            PopView();
            TerminateActivities();

            TileSendHandler sender = new TileSendHandler(this, _p2pTileID, _p2pAddressBox.text, _p2pMessageBox.text, P2PSendComplete);
            sender.Send();
        }

        internal void SendP2PMessage(string tileId, string address, string message) {
            PopView();
            TerminateActivities();

            TileSendHandler sender = new TileSendHandler(this, tileId, address, message, P2PSendComplete);
            sender.Send();
        }

        /// <summary>
        /// After a failed send the dialog opens again; ShowP2P does this only if a full or detail
        /// view is on top.
        /// </summary>
        private void P2PSendComplete(bool success) {
            if (!success) {
                ShowP2P();
            }
        }

		internal void SendTileToMyInbox(string tileId) {
			// Sends the tile to the user's own id, with no callback and inbox wording on the
			// messages.
			TileSendHandler sender = new TileSendHandler(this, tileId, ClientStore.Store.Zzid, "Check this out!", null);
			sender.WaitingMessage = "Sending Tile to your inbox...";
			sender.SuccessMessage = "The Tile has been sent to your inbox";
			sender.FailureMessage = "There was an error sending the Tile to your inbox.\n\nPlease try again";
			sender.Send();
		}

        /// <summary>
        /// Depth first: each Drawable child gets the same priority and so do its children; a child
        /// that is not Drawable is skipped along with everything under it.
        /// </summary>
        internal void RecurseSetPriority(Drawable drawable, int priority) {
            drawable.FocusPriority = priority;
            PNode node = drawable;
            if (node.ChildrenCount > 0) {
                foreach (PNode child in node.ChildrenReference) {
                    if (child is Drawable) {
                        Drawable childDrawable = child as Drawable;
                        RecurseSetPriority(childDrawable, priority);
                    }
                }
            }
        }

        /// <summary>
        /// No bounds check: zone numbers run from 1, and index 0 holds null.
        /// </summary>
        public ZoomSpaceNode GetZoomSpaceNode(int zoneNum) {
            return this._zoomSpaceNodes[zoneNum];
        }

        public ZoneNode GetZoneNode(int zoneNum) {
            return this._zoneNodes[zoneNum];
        }

        public FullNode GetFullNode(int zoneNum, int quartile) {
            // Turns zone and quadrant into a tile number, then returns that slot's full node.
            int tileNum = ClientUtil.GetTileNumFromPos(this, zoneNum, quartile);
            return this._fullNodes[tileNum];
        }
    }
}
