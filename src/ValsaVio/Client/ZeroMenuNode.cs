/*
 * Shows a full-screen menu node on its own layer, with one of three displays current at a time: a
 * tab control, a tile detail or a tile grid. ZeroMenuView keeps one static ZeroMenuNode. Its Go
 * method animates the node in from a zone or zoom-space view, and Leave animates it back out. Key
 * presses are ignored until the entry animation finishes; after that KeyDown maps them to the
 * node's Press1, Press2, Move, ClickFocus and PopView, which forward to whichever display is
 * current. Corner and close-button bitmaps are static, so every node shares them. The close-button
 * bitmaps are reloaded when the screen width class changes.
 */
using System;
using System.Collections.Generic;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ValsaVio.Client
{
	/// <summary>
	/// Root node of the menu and its focus manager. It swaps child displays in and out, always
	/// keeping exactly one of them in _currentDisplay.
	/// </summary>
	class ZeroMenuNode: PNode, IFocusManager
	{
        /// <summary>
        /// Groups screen resolutions into width classes, so the close-button bitmaps are reloaded
        /// only when the width class differs from the last one seen.
        /// </summary>
        private enum ScreenWidth
        {
            Unknown = 0,
            SW240   = 1,
            SW320   = 2,
        };

        /// <summary>
        /// Static, so it is shared by every node. It starts as Unknown, which makes the first
        /// ScreenWidthChanged call for any listed resolution return true.
        /// </summary>
        private static ScreenWidth prevWidth = ScreenWidth.Unknown;

        /// <summary>
        /// Time in milliseconds to show the Place Tile dialog.
        /// </summary>
        private const int PLACE_TILE_INTERVAL = 2000;

        internal ValsaVioControl clientControl 	{ get { return _clientControl; } }
        internal TabControl tabControl          { get { return _tabControl; } }

        /// <summary>
        /// Tab index 1 counts as the gallery tab; ClickFocus passes this flag to the grid's
        /// SelectTile.
        /// </summary>
        public bool IsGalleryCurrTab            { get { return _tabControl.CurrentIndex == 1; } }
        
        /// <summary>
        /// The client control must be stored before InitUI runs, because InitUI reads its store
        /// folder and screen resolution.
        /// </summary>
        internal ZeroMenuNode( ValsaVioControl clientControl, View view )
		{
			_clientControl = clientControl;
			_view = view;
			this.Tag = "zeromenu";
            InitUI();
		}

        /// <summary>
        /// Comes from the static corner size, which stays 0 until LoadCornerImages has loaded the
        /// bitmaps once.
        /// </summary>
        internal int CornerSize                 { get { return _cornerSize; } }
        internal Button CloseButton             { get { return _closeButton; } }
        internal PNode CurrentDisplay           { get { return _currentDisplay; } }
     


        #region Configuration of the UI
        /// <summary>
		/// init the widgets for the Zero Menu
		/// </summary>
		void InitUI()
		{
            // The close-button bitmaps come from the client's common-resources store folder, while
            // the corners below use the fixed "/UI/Common/" folder.
            string keyBase = "/" + clientControl.StoreUICommonRes + "/";
            // Create display items
            try
            {
                // Short-circuit: on the first load the bitmap is null, so ScreenWidthChanged is
                // not called and prevWidth stays Unknown. The next node then sees a change and
                // reloads once. For example, at 240x320 the first node loads, the second reloads
                // and sets SW240, and a third keeps the cached bitmaps.
                if (_closeRestBitmap == null || ScreenWidthChanged())
                {
                    _closeRestBitmap = ValsaVioControl.Store.BitmapItem( keyBase + "Zero-Menu-Close" );
                    _closeFocusedBitmap = ValsaVioControl.Store.BitmapItem( keyBase + "Zero-Menu-Close-Focused" );
                }
            }
            catch ( Exception e )
            {
                // The failing folder is logged and the exception is rethrown, so node construction
                // fails instead of continuing without bitmaps.
                LOG.INFO( "Error loading from store folder " + keyBase );
                throw e;
            }
            keyBase = "/UI/Common/";
            LoadCornerImages( keyBase );
            // Button to close Zero Menu
            _closeButton = new Button( ButtonType.simple, _closeRestBitmap, _closeFocusedBitmap, null );
            _closeButton.id = "close-button";
            _closeButton.onClick += new ClientEventHandler( _closeButton_onClick );
            AddChild( _closeButton );


            // Opening the menu starts with no tile in use; DisplayDetailView sets an ID later.
            InboxMessageManager.InUseTileID = String.Empty;

            // The tab control gets the close button and becomes the first current display, which
            // is what PopView checks to decide whether to leave the view.
            _tabControl = new TabControl( clientControl, this, _closeButton );
            AddChild( _tabControl );
            _currentDisplay = _tabControl;
        }

        /// <summary>
        /// Has a side effect: it records the new width class in prevWidth, so a second call at the
        /// same resolution returns false. A resolution not listed in the switch leaves both the
        /// result (false) and prevWidth unchanged.
        /// </summary>
        public bool ScreenWidthChanged()
        {
            LOG.INFO( "Check for ScreenWidthChanged" );
            bool result = false;

            switch ( clientControl.ScreenResolution )
            {
                case ValsaVioControl.ScreenResolutions.SR240x240:
                case ValsaVioControl.ScreenResolutions.SR240x320:
                    if ( prevWidth != ScreenWidth.SW240 )
                    {
                        prevWidth = ScreenWidth.SW240;
                        result = true;
                    }
                    break;
                case ValsaVioControl.ScreenResolutions.SR320x240:
                    if ( prevWidth != ScreenWidth.SW320 )
                    {
                        prevWidth = ScreenWidth.SW320;
                        result = true;
                    }
                    break;
            }

            LOG.INFO( "ScreenWidthChanged = " + result.ToString() );
            return result;
        }

        /// <summary>
        /// If a transition is running, the same handler is queued with the same arguments and runs
        /// later. Clicks are dropped when the active view is not this menu.
        /// </summary>
        void _closeButton_onClick( ClientEventArgs args )
        {
            if ( clientControl.InTransition )
            {
                clientControl.QueueEvent( new ClientEventHandler( _closeButton_onClick ), args );
                return;
            }
            if ( !( clientControl.ActiveView is ZeroMenuView ) ) return;

            clientControl.ZeroMenuTabControl = null;
            InboxMessageManager.InUseTileID = String.Empty;
            // This pops one level only: from the detail or grid it returns to the tabs, and only
            // from the tabs does it close the whole menu view.
            PopView();
        }

        /// <summary>
        /// Going back from the tab control pops the client view. Going back from a detail just
        /// restores the tabs. The remaining case is treated as the grid, whose images are unloaded
        /// before the tabs come back.
        /// </summary>
        internal void PopView()
        {
            if ( _currentDisplay is TabControl )
            {
                clientControl.PopView();
            }
            else if ( _currentDisplay is ZeroMenuDetail )
            {
                DisplayTabControl();
            }
            else
            {
                (_currentDisplay as ZeroMenuGrid).UnloadImages();
                DisplayTabControl();
            }
        }

        /// <summary>
        /// will load images only if this is the first time ZeroMenu is used in the session.
        /// </summary>
        /// <param name="keyBase"></param>
        private void LoadCornerImages( string keyBase )
        {
            // Create display items
            try
            {
                // Only the first bitmap is checked, so all four corners load together once per
                // process and are reused by later nodes.
                if ( _upperLeftBitmap == null )
                {
                    _upperLeftBitmap = ValsaVioControl.Store.BitmapItem( keyBase + "Top-Left-Corner" );
                    _upperRightBitmap = ValsaVioControl.Store.BitmapItem( keyBase + "Top-Right-Corner" );
                    _lowerLeftBitmap = ValsaVioControl.Store.BitmapItem( keyBase + "Bottom-Left-Corner" );
                    _lowerRightBitmap = ValsaVioControl.Store.BitmapItem( keyBase + "Bottom-Right-Corner" );
                    // The lower-right bitmap's width is used as both width and height for every
                    // corner when placing them.
                    _cornerSize = _lowerRightBitmap.Width;
                }
            }
            catch ( Exception e )
            {
                LOG.INFO( "Error loading from store folder " + keyBase );
                throw e;
            }
        }

        /// <summary>
        /// Overlay controls rounded corners onto canvas
        /// </summary>
        /// <param name="canvas"></param>
        internal void DrawRoundedCorners( Canvas canvas )
        {
            // Fresh Image objects are made on each call and overwrite the fields. Each call
            // therefore adds another four children to the canvas passed in.
            _upperLeftImage = new Image( _upperLeftBitmap );
            _upperRightImage = new Image( _upperRightBitmap );
            _lowerLeftImage = new Image( _lowerLeftBitmap );
            _lowerRightImage = new Image( _lowerRightBitmap );

            // Both arguments are half the corner size; with 16-pixel corners, both are 8.
            int center = _cornerSize / 2;
            int skirt = _cornerSize / 2;
            _upperLeftImage.setTransparentIndex( center, skirt );
            _upperRightImage.setTransparentIndex( center, skirt );
            _lowerLeftImage.setTransparentIndex( center, skirt );
            _lowerRightImage.setTransparentIndex( center, skirt );

            // Corners are placed relative to the canvas's Y. For a 240x200 canvas at Y 20 with
            // 16-pixel corners, the top-right corner goes at (224,20), the bottom-left at (0,204)
            // and the bottom-right at (224,204).
            _upperLeftImage.SetOffset( 0f, canvas.Y );
            canvas.AddChild( _upperLeftImage );

            _upperRightImage.SetOffset( canvas.Width - _cornerSize, canvas.Y );
            canvas.AddChild( _upperRightImage );

            _lowerLeftImage.SetOffset( 0f, canvas.Height + canvas.Y - _cornerSize);
            canvas.AddChild( _lowerLeftImage );

            _lowerRightImage.SetOffset( canvas.Width - _cornerSize, canvas.Height + canvas.Y - _cornerSize);
            canvas.AddChild( _lowerRightImage );
        }
	
        #endregion Config 

        #region Tile and Tile detail view navigation

        /// <summary>
        /// Across all Canvases only one Focus can be active at a time.
        /// This allows arrow keys to navigate both Directory and Tabs, when
        /// the system would otherwise use the arrows only to switch Tabs.
        /// </summary>
        public Drawable Focus
        {
            // Setting the value goes through SetFocus, so focus callbacks always fire.
            get { return _focus; }
            set
            {
                SetFocus( value );
            }
        }

        /// <summary>
        /// Setting the same value does nothing, which avoids a spurious lost/gained pair. The field
        /// is updated before the callbacks, so handlers already see the new focus.
        /// </summary>
        private void SetFocus( Drawable newFocus )
        {
            if ( _focus == newFocus ) return;

            Drawable oldFocus = _focus;
            _focus = newFocus;

            if ( oldFocus != null ) oldFocus.OnFocusLost();
            if ( newFocus != null ) newFocus.OnFocusGained();
        }

        /// <summary>
        /// In the grid, a focused Canvas selects the tile using the gallery-tab flag; any other
        /// focus is clicked directly. The else belongs to the inner if, so a null focus does
        /// nothing.
        /// </summary>
        internal void ClickFocus()
        {
            if ( !( clientControl.ActiveView is ZeroMenuView ) ) return;

            if ( _focus != null )
                if ( _currentDisplay is ZeroMenuGrid && _focus is Canvas )
                    (_currentDisplay as ZeroMenuGrid).SelectTile( IsGalleryCurrTab );
                else
                    _focus.doClick();
         }

        /// <summary>
        /// In the detail view, key 1 acts like pressing its get button with null arguments. On the
        /// tabs it is passed on as the D1 key. In the grid it does nothing.
        /// </summary>
        internal void Press1()
        {
            if ( !( clientControl.ActiveView is ZeroMenuView ) ) return;

            if ( _currentDisplay is ZeroMenuDetail )
            {
                (_currentDisplay as ZeroMenuDetail)._getButton_onClick( null );
            }
            else if ( _currentDisplay is TabControl )
            {
                (_currentDisplay as TabControl).HandleKeyPress( Keys.D1 );
            }
        }

        /// <summary>
        /// In the detail view, key 2 becomes a DPAD_2 move; on the tabs it is passed on as D2.
        /// </summary>
        internal void Press2()
        {
            if ( !( clientControl.ActiveView is ZeroMenuView ) ) return;

            if ( _currentDisplay is ZeroMenuDetail )
            {
                (_currentDisplay as ZeroMenuDetail).Move( ZeroMenuView.DPAD_2 );
            }
            else if ( _currentDisplay is TabControl )
            {
                (_currentDisplay as TabControl).HandleKeyPress( Keys.D2 );
            }
        }

        /// <summary>
        /// Takes one of ZeroMenuView's direction constants and sends it to whichever display is
        /// current.
        /// </summary>
        internal void Move( int direction )
        {
            if ( !( clientControl.ActiveView is ZeroMenuView ) ) return;

            if ( _currentDisplay is TabControl )
                (_currentDisplay as TabControl).Move( direction );
            else if ( _currentDisplay is ZeroMenuDetail )
                (_currentDisplay as ZeroMenuDetail).Move( direction );
            else if ( _currentDisplay is ZeroMenuGrid )
                (_currentDisplay as ZeroMenuGrid).Move( direction );
        }

        /// <summary>
        /// A new detail display is built on every call and replaces the current one. The tile's ID
        /// is marked in use while it is shown.
        /// </summary>
        internal void DisplayDetailView( TileSummary tileSummary, TabItem tabItem )
        {
            InboxMessageManager.InUseTileID = tileSummary.TileID;

            RemoveChild( _currentDisplay );
            _detailCanvas = new ZeroMenuDetail( tileSummary, clientControl, tabControl, this, _closeButton, tabItem );
            _currentDisplay = _detailCanvas;
            AddChild( _currentDisplay );
            _detailCanvas.SetInitialFocus();
        }

        /// <summary>
        /// Tabs are re-added and refocused, and the in-use tile ID is cleared, so every return path
        /// ends in the same state.
        /// </summary>
        internal void DisplayTabControl()
        {
            RemoveChild( _currentDisplay );
            _currentDisplay = _tabControl;
            AddChild( _tabControl );
            _tabControl.SetInitialFocus();
            InboxMessageManager.InUseTileID = String.Empty;
        }

        /// <summary>
        /// The grid is built once and then reused with SetTile. It is made current but not yet
        /// added as a child; DialogTimer_Tick adds it after the message has been shown.
        /// </summary>
        internal void DisplayGridView( TileSummary tileSummary )
        {
            RemoveChild( _currentDisplay );

            if ( _gridDisplay == null )
                _gridDisplay = new ZeroMenuGrid( tileSummary, clientControl, tabControl, this, _closeButton );
            else
            {
                _gridDisplay.SetTile( tileSummary );
            }

            _currentDisplay = _gridDisplay;

            // Show a dialog notifying the customer to place a new tile.
            MessageView messageView = new MessageView( _clientControl, "Choose a Tile to replace", null );
            _clientControl.PushView( messageView );
            // A new timer is created on every call. Its tick handler disables it, so each timer
            // fires once, 2000 ms later.
            _dialogTimer = new Timer();
            _dialogTimer.Interval = PLACE_TILE_INTERVAL;
            _dialogTimer.Tick += new EventHandler( DialogTimer_Tick );
            _dialogTimer.Enabled = true;
        }

        /// <summary>
        /// The timer is disabled first so it cannot tick again. The tick then pops the message
        /// view, attaches the grid, loads its images and focuses it, in that order.
        /// </summary>
        private void DialogTimer_Tick( object sender, EventArgs e )
        {
            _dialogTimer.Enabled = false;
            _clientControl.PopView();
            AddChild( _gridDisplay );
            _gridDisplay.LoadImages();
            _gridDisplay.SetInitialFocus();
        }

        #endregion Nav

        #region Fields

        ValsaVioControl _clientControl;
        TabControl _tabControl;
        /// <summary>
        /// The most recent detail display; it is replaced on each DisplayDetailView call.
        /// </summary>
        ZeroMenuDetail _detailCanvas;
        /// <summary>
        /// Created lazily by the first DisplayGridView call and kept for later grids.
        /// </summary>
        ZeroMenuGrid _gridDisplay;

        /// <summary>
        /// Moving back to main display
        /// </summary>
        PNode _currentDisplay;

        /// <summary>
        /// Time to display "Choose a Tile to replace" dialog.
        /// </summary>
        private Timer _dialogTimer;

        /// <summary>
        /// Shared with the tab control, detail and grid so each can take part in focus navigation.
        /// </summary>
        Button _closeButton;

        Image _upperLeftImage;
        Image _upperRightImage;
        Image _lowerLeftImage;
        Image _lowerRightImage;

        /// <summary>
        /// Use during transitions.
        /// </summary>
        View _view;

        /// <summary>
        /// 2d dpada will affect whichever object has focus
        /// </summary>
        Drawable _focus;

        #endregion Fields

        #region Statics
        /// <summary>
        /// Static fields outlive any single node, including a ZeroMenuView.ClearCache, so later
        /// nodes reuse these bitmaps and the corner size.
        /// </summary>
        static ZZBitmap _upperLeftBitmap;
        static ZZBitmap _upperRightBitmap;
        static ZZBitmap _lowerLeftBitmap;
        static ZZBitmap _lowerRightBitmap;
        static ZZBitmap _closeRestBitmap;
        static ZZBitmap _closeFocusedBitmap;
        static int _cornerSize;
        #endregion Statics
    }

    /// <summary>
    /// Screen view that owns the shared menu node, animates it in and out, and turns key presses
    /// into node calls.
    /// </summary>
    class ZeroMenuView : View
    {
        /// <summary>
        /// Direction codes passed to ZeroMenuNode.Move; DPAD_2 is also used by Press2 in the detail
        /// view.
        /// </summary>
        public const int UP = 0,
                DOWN = 1,
                LEFT = 2,
                RIGHT = 3,
                DPAD_2 = 4;

        /// <summary>
        /// The node is created only when none is cached, so every later view reuses the first node,
        /// including the view it stored.
        /// </summary>
        public ZeroMenuView( ValsaVioControl clientControl ) : base( clientControl )
        {
            if ( _zeroMenuNode == null )
                _zeroMenuNode = new ZeroMenuNode( clientControl, this );
        }

        public ZeroMenuNode Node
        {
            get { return _zeroMenuNode; }
        }

        static ZeroMenuNode _zeroMenuNode;
        
        /// <summary>
        /// After this, the next view constructed builds a new node; the static bitmaps stay loaded.
        /// </summary>
        internal static void ClearCache()
        {
            _zeroMenuNode = null;
        }

        /// <summary>
        /// Stays false until the entry animation finishes, so keys pressed during Go are dropped.
        /// </summary>
        bool _readyToProcessKeyEvents = false;

        #region Navigation

        /// <summary>
        /// Only a zone or zoom-space view may come before this one. From a zone, the node takes the
        /// zone node's matrix; from zoom space, it keeps a default matrix.
        /// </summary>
        internal override void Go( View prevView )
        {
            base.Go( prevView );

            CONSTRAINT.REQUIRE( prevView is ZoneView || prevView is ZoomSpaceView, "Can't Go to " +
                "ZeroMenuView when prevView is " + prevView.GetType().ToString() );

            ClientUtil.ShowWaitCursor();

            // Cache CachedRepresentation of current display.
            PMatrix matrix = new PMatrix();
            if ( prevView is ZoomSpaceView )
            {
                clientControl.ZoomSpaceLayer.CacheRepresentation( clientControl.Camera.ViewScale );
            }
            else if ( prevView is ZoneView )
            {
                ZoneNode zoneNode = ( prevView as ZoneView ).zoneNode;
                zoneNode.CacheRepresentation( clientControl.Camera.ViewScale );
                matrix = zoneNode.Matrix;
                _zeroMenuNode.Matrix = matrix;
            }

            ClientUtil.SetVisibleAndPickable( clientControl.ZeroMenuLayer, true );
            clientControl.ZeroMenuLayer.AddChild( _zeroMenuNode );
            // Cache our node representation
            _zeroMenuNode.CacheRepresentation( clientControl.Camera.ViewScale );
            _zeroMenuNode.Scale = matrix.Scale;
            _zeroMenuNode.SetOffset( matrix.OffsetX, matrix.OffsetY + (_zeroMenuNode.tabControl.AnimationOffset * matrix.Scale) );
            PActivity activity = _zeroMenuNode.AnimateToPositionScaleRotation(
                matrix.OffsetX, matrix.OffsetY, matrix.Scale, 0f, 600 );

            // Trigger when the layer zoom is finished
            activity.ActivityFinished = new ActivityFinishedDelegate( GoActivityFinished );

            // Add the animation to the display
            clientControl.Activities.Add( activity );
        }

        /// <summary>
        /// Notification that Go is complete.
        /// </summary>
        /// <param name="activity"></param>
        internal override void GoActivityFinished( PActivity activity )
        {
            // Remove cached representation
            if ( PrevView is ZoomSpaceView )
                clientControl.ZoomSpaceLayer.ClearCachedRepresentation();
            else if ( PrevView is ZoneView )
                ( PrevView as ZoneView ).zoneNode.ClearCachedRepresentation();

            // Remove cached representation
            _zeroMenuNode.ClearCachedRepresentation();
            // Turn off Unread Indicator
            clientControl.ZeroMenuUnreadInboxMessages = false;
            // After the cached representations are cleared, the finished activity is removed.
            // Loading of the remaining tab UI is then completed before keys are accepted.
            clientControl.Activities.Remove( activity );
           
            _zeroMenuNode.tabControl.FinishLoadingUI();
            _readyToProcessKeyEvents = true;
            ClientUtil.HideWaitCursor();

            base.GoActivityFinished( activity );
        }

        /// <summary>
        /// Transition from ZeroMenu to either ZoomSpace or Zone
        /// </summary>
        internal override void Leave()
        {
            // Reverses Go: the node slides back down by the same offset, over 600 ms, to the
            // previous view's matrix.
            ClientUtil.ShowWaitCursor();

            // Turn off polling
            if ( clientControl.InboxService != null )
                clientControl.InboxService.HighSpeedMode = false;

            // Hide ZMenu Layer
            PMatrix matrix = new PMatrix();
            if ( PrevView is ZoomSpaceView )
            {
                clientControl.ZoomSpaceLayer.CacheRepresentation( clientControl.Camera.ViewScale );
            }
            else if ( PrevView is ZoneView )
            {
                ZoneNode zoneNode = ( PrevView as ZoneView ).zoneNode;
                zoneNode.CacheRepresentation( clientControl.Camera.ViewScale );
                matrix = zoneNode.Matrix;
            }

            // The close button is hidden during the slide and only shown again in
            // LeaveActivityFinished.
            _zeroMenuNode.CacheRepresentation( clientControl.Camera.ViewScale );
            // Turn off close so invalid user actions cannot occur during transition
            _zeroMenuNode.CloseButton.visible = false;
            PActivity activity = _zeroMenuNode.AnimateToPositionScaleRotation(
                matrix.OffsetX, matrix.OffsetY + (_zeroMenuNode.tabControl.AnimationOffset * matrix.Scale), matrix.Scale, 0f, 600 );

            // Trigger when the layer return is finished
            activity.ActivityFinished = new ActivityFinishedDelegate( LeaveActivityFinished );

            // Add the animation to the display
            clientControl.Activities.Add( activity );
        }

        /// <summary>
        /// Notification LeaveActivity is finished.
        /// </summary>
        /// <param name="activity"></param>
        internal override void LeaveActivityFinished( PActivity activity )
        {
            // Remove cached representation
            if ( PrevView is ZoomSpaceView )
                clientControl.ZoomSpaceLayer.ClearCachedRepresentation();
            else if ( PrevView is ZoneView )
            {
                ZoneNode zoneNode = ( PrevView as ZoneView ).zoneNode;
                zoneNode.ClearCachedRepresentation();
            }

            // After the caches are cleared, the node is detached and the layer is made invisible
            // and unpickable. The close button is restored first, so the next Go starts with it
            // visible.
            _zeroMenuNode.ClearCachedRepresentation();

            // Turn close button back on
            _zeroMenuNode.CloseButton.visible = true;
            // Remove Zero Menu nodes
            _zeroMenuNode.RemoveFromParent();
            // No longer pickable.
            ClientUtil.SetVisibleAndPickable( clientControl.ZeroMenuLayer, false );

            clientControl.Activities.Remove( activity );
            base.LeaveActivityFinished( activity );

            ClientUtil.HideWaitCursor();
        }

        /// <summary>
        /// Return to ZeroMenu from ZoomSpace or Zone
        /// 
        /// No transition for return.
        /// </summary>
        /// <param name="prevView"></param>
        internal override void Return( View prevView )
        {
            // Returning has no animation, so the finish handler is called at once with a null
            // activity.
            base.Return( prevView );
            ReturnActivityFinished( null );
        }

        #endregion Navigation

        #region Memory Mgmt
        /// <summary>
        /// This view keeps no canvases of its own, so all four memory hooks do nothing.
        /// </summary>
        internal override void DeactivateCanvases()
        {
        }

        internal override void ActivateCanvases()
        {
        }

        internal override void UnloadCanvases()
        {
        }
        
        internal override void LoadCanvases()
        {
        }

        #endregion Mem Mgmnt

        #region Input Processing
        /// <summary>
        /// Only codes 112 and 113 are handled, re-sent as Left and Right. Any other code is
        /// ignored.
        /// </summary>
        internal override void HotKeyDown( int key )
        {
            if ( key == 112 )
                this.KeyDown( System.Windows.Forms.Keys.Left );
            else if ( key == 113 )
                this.KeyDown( System.Windows.Forms.Keys.Right );
        }

        internal override void KeyDown( System.Windows.Forms.Keys key )
		{
            // Keys are dropped until the entry animation has finished.
            if ( !_readyToProcessKeyEvents ) return;

            // Many keys are listed only as no-ops; only the cases that call the node have any
            // effect.
            switch ( key )
            {
                case Keys.D1:
                case Keys.NumPad7:
                    _zeroMenuNode.Press1();
                    break;
                case Keys.D3:
			    case Keys.NumPad9:
                    break;
                case Keys.D7:
                case Keys.NumPad1:
                    break;
                case Keys.D8:
                    break;
                case Keys.D9:
                case Keys.NumPad3:
                    break;
                case Keys.D2:
                case Keys.NumPad2:
                    _zeroMenuNode.Press2();
                    break;
                case Keys.NumPad4:
                    break;
            	case Keys.D0:
                case Keys.D5:
                case Keys.Z:
                case Keys.NumPad0:
                case Keys.NumPad5:
                    // The 0, 5 and Z keys go back one level, but only while this menu is the
                    // active view.
                    if ( clientControl.ActiveView is ZeroMenuView )
                        _zeroMenuNode.PopView();
                    break;
                case Keys.NumPad6:
                    break;
                case Keys.NumPad8:
                    break;
                case Keys.Left:
                case Keys.F1:
                    _zeroMenuNode.Move( LEFT );
                    break;
                case Keys.Right:
                case Keys.F2:
                    _zeroMenuNode.Move( RIGHT );
                    break;
                case Keys.Up:
                    _zeroMenuNode.Move( UP );
                    break;
                case Keys.Down:
                    _zeroMenuNode.Move( DOWN );
                    break;
                // Enter clicks whatever holds focus, which in the grid selects the tile.
                case Keys.Enter:
                    _zeroMenuNode.ClickFocus();
                    break;

                case Keys.Select:
                case Keys.Print:
                case Keys.Execute:
                case Keys.PrintScreen:
                case Keys.Insert:
                case Keys.Delete:
                case Keys.Help:
                case Keys.D4:
                case Keys.D6:
                case Keys.LWin:
                case Keys.RWin:
                case Keys.Apps:
                case Keys.Sleep:
                case Keys.Multiply:  // asterisk
                case Keys.Add:
                case Keys.Separator:
                case Keys.Subtract:
                case Keys.Decimal:
                case Keys.Divide:
                    break;

                default:
                    break;
            }
		}
        #endregion Input Processing

    
    }
}
