/*
 * Builds and runs the full-screen view of one tile: a top row of buttons 4, Z and 6, bottom
 * buttons 7 and 9 with separate text labels, a clipped and pannable canvas between them, up and
 * down scrollbar markers, a sponsor strip and a content status line. SetFullCanvas attaches a
 * tile's canvas under a clip node and a transform node and lays everything out, RemoveFullCanvas
 * detaches it again, and ScreenDimensionsUpdated reloads bitmaps and repeats the layout. The key
 * handlers share one pattern: while the control is in a transition they requeue themselves, and
 * otherwise they act only when a full or detail view is active. MoveFocus picks the next focus
 * from explicit neighbour ids or by a geometric search, and pans the canvas; the control's
 * InTransition flag stays set while a pan animates. SyncTree events drive a small state machine
 * that sets the status text.
 */
using System;
using System.Drawing;
using System.Collections;


using ValsaVio.Client;
using ValsaVio.Client.Network.Manifest;
using ValsaVio.Diagnostics;
using ValsaVio.Measurement;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

namespace ValsaVio.Client
{
    public partial class FullNode : PNode, IFocusManager
    {
        /// <summary>
        /// Owning control; it supplies the screen size, the active views, the event queue, the
        /// focus priority and the running-activity list used throughout this class.
        /// </summary>
        private ValsaVioControl _clientControl;

        /// <summary>
        /// Stored only to be read back through ZoneNum and Quartile and to form Tag in the
        /// constructor.
        /// </summary>
        private int _zoneNum;
        private int _quartile;

        // ui
        private SizeF _topUIRow;

        /// <summary>
        /// Set and read only through the ZoneNode property; nothing else in this class uses it.
        /// </summary>
        private ZoneNode _zoneNode;

        // tile state management
        private bool _ratingMenuDisplayed = false;
        /// <summary>
        /// Drives the text of _content_status; only the SyncTree handlers near the end of the class
        /// move it between its three values.
        /// </summary>
        private CONTENT_STATUS _refresh_state = CONTENT_STATUS.UP_TO_DATE;

        // buttons
        private KeyButton _button4;
        /// <summary>
        /// Z sits between 4 and 6 in the top row; it closes the rating menu when that is open and
        /// otherwise pops the current view.
        /// </summary>
        private Button _zButton;
        private KeyButton _button6;
        /// <summary>
        /// Buttons 7 and 9 show their captions through separate Text nodes (_button7Text,
        /// _button9Text), which UpdateUIPosition centres over them, rather than through the
        /// button's own text.
        /// </summary>
        private Button _button7;
        private Text _button7Text;
        private Button _button9;
        private Text _button9Text;

        /// <summary>
        /// Sponsor strip background and the one-unit line above it; SetFullCanvas rebuilds them,
        /// UpdateCanvasPosition resizes them and RemoveFullCanvas removes them.
        /// </summary>
        private Path _bgndBottomLine;
        private Path _bgndBottomRect;
        private Path _swath = null;

        // canvas and mma
        private Canvas _fullCanvas;
        /// <summary>
        /// Parent of the tile canvas inside _clipNode; its OffsetY is the vertical pan, 0 at the
        /// top and negative once the content has been scrolled down.
        /// </summary>
        private PNode _transformNode;
        /// <summary>
        /// Created only for tiles whose type is not full and null otherwise, so MMANode,
        /// MovingOnToCanvas and the layout code test it for null.
        /// </summary>
        private Image _mmaNode;
        /// <summary>
        /// Id, action and URL that _mmaNode_onClick passes to the tile's genericLauncher.
        /// </summary>
        private string _mmaId;
        private string _mmaAction;
        private string _mmaURL;
        /// <summary>
        /// Current keyboard focus; it changes only through SetFocus, which also notifies the old
        /// and the new drawable.
        /// </summary>
        private Drawable _focus;
        /// <summary>
        /// Clips the canvas to its available size; the scrollbar images are its children too,
        /// outside the transform node, so they stay in place while the content pans.
        /// </summary>
        private PClip _clipNode;
        private Image _scrollbarUp;
        private Image _scrollbarDown;

        // focus bounds remembered after a pan without a new focus
        private RectangleF pannedFocusBounds = new RectangleF();

        // event handlers
        private ClientEventHandler _button4Handler;
        /// <summary>
        /// Click actions for buttons 4 and 6; LoadUI installs defaults that open search and P2P,
        /// and the Button4Handler and Button6Handler properties let other code replace or clear
        /// them.
        /// </summary>
        private ClientEventHandler _button6Handler;

        // rating menu
        private RatingMenu _ratingMenu;

        // static image references
        private static ZZBitmap _scrollbarUpImage;
        /// <summary>
        /// These bitmaps are static, so every FullNode shares them; LoadUI fills them once, and
        /// UpdateImages overwrites the button sets for all instances when the screen changes.
        /// </summary>
        private static ZZBitmap _scrollbarDownImage;
        private static ZZBitmap _button4Image;
        private static ZZBitmap _button4FocusedImage;
        private static ZZBitmap _button4DisabledImage;
        private static ZZBitmap _zButtonImage;
        private static ZZBitmap _zButtonFocusedImage;
        private static ZZBitmap _zButtonDisabledImage;
        private static ZZBitmap _xButtonImage;
        private static ZZBitmap _xButtonFocusedImage;
        private static ZZBitmap _button6Image;
        private static ZZBitmap _button6FocusedImage;
        private static ZZBitmap _button6DisabledImage;
        private static ZZBitmap _button7Image;
        private static ZZBitmap _button7FocusedImage;
        private static ZZBitmap _button7DisabledImage;
        private static ZZBitmap _button9Image;
        private static ZZBitmap _button9FocusedImage;
        private static ZZBitmap _button9DisabledImage;

        private static ZZBitmap _offer1Image;
        private static ZZBitmap _offer2Image;

        /// <summary>
        /// Star and inappropriate icons handed to the RatingMenu when button9_onClick first creates
        /// it.
        /// </summary>
        private static ZZBitmap _ratingStarSelectedFocusedImage;
        private static ZZBitmap _ratingStarSelectedRestImage;
        private static ZZBitmap _ratingStarUnselectedFocusedImage;
        private static ZZBitmap _ratingStarUnselectedRestImage;
        private static ZZBitmap _inappropriateFocusedImage;
        private static ZZBitmap _inappropriateRestImage;

        // content status on bottom
        private Text _content_status;

        // hash of SyncTrees which we are currently waiting on response for
        private Hashtable _syncs_onNetwork = null;

        #region Accessors

        internal ValsaVioControl clientControl
        {
            get
            {
                return _clientControl;
            }
        }

        /// <summary>
        /// Null until SetFullCanvas has run and again after RemoveFullCanvas; many handlers
        /// dereference this.Tile without a check, so they expect a canvas to be attached.
        /// </summary>
        internal Tile Tile
        {
            get
            {
                if (_fullCanvas == null)
                    return null;

                return _fullCanvas.tile;
            }
        }

        public int ZoneNum
        {
            get
            {
                return _zoneNum;
            }
        }

        public int Quartile
        {
            get
            {
                return _quartile;
            }
        }

        public Canvas FullCanvas
        {
            get
            {
                return _fullCanvas;
            }
        }

        public KeyButton Button4
        {
            get
            {
                return _button4;
            }
        }

        public Button ZButton
        {
            get
            {
                return _zButton;
            }
        }

        public KeyButton Button6
        {
            get
            {
                return _button6;
            }
        }

        public Button Button7
        {
            get
            {
                return _button7;
            }
        }

        public Button Button9
        {
            get
            {
                return _button9;
            }
        }

        internal ZZBitmap ZButtonImage
        {
            get
            {
                return _zButtonImage;
            }
        }

        internal ZZBitmap ZButtonFocusedImage
        {
            get
            {
                return _zButtonFocusedImage;
            }
        }

        internal ZZBitmap XButtonImage
        {
            get
            {
                return _xButtonImage;
            }
        }

        internal ZZBitmap XButtonFocusedImage
        {
            get
            {
                return _xButtonFocusedImage;
            }
        }

        internal Drawable MMANode
        {
            get
            {
                return _mmaNode;
            }
        }

        /// <summary>
        /// Setter only; it writes straight into _mmaNode, which exists only for non-full tiles
        /// after SetFullCanvas.
        /// </summary>
        internal ZZBitmap MMABitmap
        {
            set
            {
                _mmaNode.ZZBitmap = value;
            }
        }

        internal string MMAId
        {
            get
            {
                return _mmaId;
            }
            set
            {
                _mmaId = value;
            }
        }

        internal string MMAAction
        {
            get
            {
                return _mmaAction;
            }
            set
            {
                _mmaAction = value;
            }
        }

        internal string MMAURL
        {
            get
            {
                return _mmaURL;
            }
            set
            {
                _mmaURL = value;
            }
        }

        /// <summary>
        /// Vertical offset of the transform node, or 0 when there is none; for example, -120 after
        /// the content has been panned 120 units upward.
        /// </summary>
        internal float CurrentVerticalPan
        {
            get
            {
                if (_transformNode == null)
                    return 0f;

                return _transformNode.OffsetY;
            }
        }

        // enum which encapsulates the status of sync/tile content and the UI representation
        private enum CONTENT_STATUS { UPDATING = 0, UP_TO_DATE, NETWORK_ISSUE }

        /// <summary>
        /// True from the moment button9_onClick opens the rating menu until HideRatingMenu closes
        /// it; while it is true, MoveFocus sends arrow keys to the menu.
        /// </summary>
        internal bool RatingMenuDisplayed
        {
            get
            {
                return _ratingMenuDisplayed;
            }
        }

        #endregion Accessors

        /// <summary>
        /// LoadUI builds the buttons and status text right away; the tile canvas is attached later
        /// by SetFullCanvas, so until then Tile and FullCanvas are null.
        /// </summary>
        public FullNode(ValsaVioControl clientControl, int zoneNum, int quartile)
        {
            _clientControl = clientControl;

            _zoneNum = zoneNum;
            _quartile = quartile;

            // Built by string concatenation, so zone 2 and quartile 3 give "fullnode23".
            Tag = "fullnode" + zoneNum + quartile;

            // LoadUI is virtual and is called from this constructor, so an override runs before
            // the body of any derived constructor.
            LoadUI(zoneNum);
        }

        /// <summary>
        /// Attaches the given tile's canvas and sets up the surrounding controls for its type; it
        /// can be called again for another tile, because each part first drops the previous clip
        /// node, sponsor strip and line.
        /// </summary>
        internal void SetFullCanvas(Tile tile)
        {
            _fullCanvas = tile.fullCanvas;

            // Dropping the previous clip node takes the old transform node and scrollbar markers
            // with it before the new tree is built.
            if (_clipNode != null)
                _clipNode.RemoveFromParent();

            // The tree is this, then _clipNode, then _transformNode, then the canvas; panning
            // moves the transform node while the clip keeps the canvas within its available area.
            _transformNode = new PNode();
            _clipNode = new PClip();

            _clipNode.AddChild(_transformNode);
            _transformNode.AddChild(_fullCanvas);
            _clipNode.AddChild(_transformNode);

            // scrollbars
            _scrollbarUp = new Image(_scrollbarUpImage);
            // Not focusable, so FocusRecurse skips them when it walks the clip node's children.
            _scrollbarUp.focusable = false;
            _clipNode.AddChild(_scrollbarUp);

            _scrollbarDown = new Image(_scrollbarDownImage);
            _scrollbarDown.focusable = false;
            _clipNode.AddChild(_scrollbarDown);

            // MoveToBack places the clip node behind the buttons, so the top row and the bottom
            // buttons paint over the canvas.
            AddChild(_clipNode);
            _clipNode.MoveToBack();
            // Runs after the new transform node exists, because visibility depends on
            // CurrentVerticalPan.
            UpdateScrollbarIndicators();

            // For non-full tiles the strip reaches FullTileSponsorHeight above button 7; for full
            // tiles it covers only the button 7 row. It is moved to the back after the clip node,
            // so the canvas paints over it where the two overlap.
            if (_bgndBottomRect != null)
                _bgndBottomRect.RemoveFromParent();

            // need to add a sponsor strip for inline and split
            if (this.Tile.TileType != TileType.full)
                _bgndBottomRect = Path.createRectangle(0, _button7.Y - clientControl.FullTileSponsorHeight, _topUIRow.Width, _button7.height + clientControl.FullTileSponsorHeight);
            else
                _bgndBottomRect = Path.createRectangle(0, _button7.Y, _topUIRow.Width, _button7.height);
            _bgndBottomRect.brush = new WrappedTypes.Brush(Constants.FULL_SPONSOR_BGND_COLOR);
            _bgndBottomRect.pen = null;
            AddChild(_bgndBottomRect);
            _bgndBottomRect.MoveToBack();

            if (_bgndBottomLine != null)
                _bgndBottomLine.RemoveFromParent();

            // A one-unit-high line in the same colour just above the strip.
            _bgndBottomLine = Path.createRectangle(0, _bgndBottomRect.Y - 1, _topUIRow.Width, 1f);
            _bgndBottomLine.pen = null;
            _bgndBottomLine.brush = new WrappedTypes.Brush(Constants.FULL_SPONSOR_BGND_COLOR);
            AddChild(_bgndBottomLine);
            _bgndBottomLine.MoveToBack();

            // enable/disable buttons depending on tile type
            _button4.text = "Search";
            // Captions for 4 and 6 are reset on every attach; a StateTile then disables both
            // buttons, so the left/right moves in MoveFocus skip them.
            _button6.text = "Send";

            if (tile is StateTile)
            {
                _button4.enabled = false;
                _button6.enabled = false;
            }
            else
            {
                _button4.enabled = true;
                _button6.enabled = true;
            }

            // Non-full tiles always show "Sponsor"; full tiles show the tile's own button7Text,
            // and the check below disables button 7 when that text is null or empty.
            if (this.Tile.TileType != TileType.full)                 _button7Text.text = "Sponsor";
            else _button7Text.text = tile.button7Text;
            _button9Text.text = "Rate Tile";

            _button7.enabled = true;
            _button9.enabled = true;

            // disable the sponsor button if it has no text
            if (this.Tile.TileType == TileType.full)
                if (_button7Text.text == null || _button7Text.text == string.Empty)
                    _button7.enabled = false;

            // MMA node
            if (this.Tile.TileType != TileType.full)
            {
                // A new MMA image node is made on each attach; clicking it runs _mmaNode_onClick,
                // and on these tiles button 7 does the same.
                _mmaNode = new Image();
                _mmaNode.focusable = true;
                _mmaNode.onClick += new ClientEventHandler(_mmaNode_onClick);
                AddChild(_mmaNode);
            }
            else
            {
                _mmaNode = null;
            }

            // This runs after the sponsor logic, so a StateTile ends with 7 and 9 disabled and
            // blank whatever its type.
            if (this.Tile is StateTile)
            {
                _button7.enabled = false;
                _button7Text.text = "";
                _button9.enabled = false;
                _button9Text.text = "";
            }

            // UpdateUIPosition runs first because UpdateCanvasPosition places the canvas below
            // _topUIRow and the strip relative to button 7.
            UpdateUIPosition();
            UpdateCanvasPosition();

            // The status line is shown only for tiles that have at least one SyncTree.
            _content_status.visible = this.Tile.SyncTreeCount > 0 ? true : false;
        }

        /// <summary>
        /// Lays out the clip node, scrollbar markers, sponsor strip and MMA node for the current
        /// screen and canvas; it returns early while no canvas is attached.
        /// </summary>
        private void UpdateCanvasPosition()
        {
            if (_fullCanvas == null)
                return;

            // This node spans the whole screen.
            Bounds = new RectangleF(0f, 0f, clientControl.ScreenDim.Width, clientControl.ScreenDim.Height);
            BoundsContainsChildren = true;

            float w = _fullCanvas.availableWidth;
            float h = _fullCanvas.availableHeight;

            // The clip is sized to the canvas's available area, not its full height, so content
            // beyond that area stays hidden until it is panned into view.
            _clipNode.Bounds = new RectangleF(0f, 0f, w, h);

            // Centres the clip node horizontally; a 240-wide screen and a 220-wide clip give x =
            // 10. y places it directly below the top row of buttons.
            float x = (_topUIRow.Width - _clipNode.FullBounds.Width) / 2f;

            float y = _topUIRow.Height;

            ClientUtil.SetMatrixToBounds(_clipNode, x, y, w, h);

            // scrollbar indicators
            _scrollbarUp.X = _fullCanvas.availableWidth - _scrollbarUpImage.Width;
            // Marker positions are in clip-node coordinates: both sit flush with the right edge,
            // one at the top and one at the bottom of the visible area.
            _scrollbarUp.Y = 0;

            _scrollbarDown.X = _fullCanvas.availableWidth - _scrollbarUpImage.Width;
            _scrollbarDown.Y = _fullCanvas.availableHeight - _scrollbarDownImage.Height;

            // sponsor region
            if (this.Tile.TileType != TileType.full)
                Path.SetPathToRectangle(_bgndBottomRect, 0, _button7.Y - clientControl.FullTileSponsorHeight, _topUIRow.Width, _button7.height + clientControl.FullTileSponsorHeight);
            else
                Path.SetPathToRectangle(_bgndBottomRect, 0, _button7.Y, _topUIRow.Width, _button7.height);
            // Strip and line are reshaped in place here, so SetFullCanvas must already have
            // created them.
            Path.SetPathToRectangle(_bgndBottomLine, 0, _bgndBottomRect.Y - 1f, _topUIRow.Width, 1f);

            // mma node
            if (_mmaNode != null)
            {
                // The MMA node is placed at fixed offsets from the screen centre and from the top
                // of button 7.
                _mmaNode.X = clientControl.ScreenDim.Width / 2 - 107;
                _mmaNode.Y = _button7.Y - 34f;
            }

            // if we're the active view, invalidate the canvas layout
            if (clientControl != null && clientControl.ActiveFullView != null &&
               clientControl.ActiveFullView.fullNode == this)
                _fullCanvas.InvalidateLayout();

            // The full canvas, when this node backs the active full view, and the detail canvas of
            // an active detail view opened from this node, are both told their layout is invalid
            // after the size change.
            if (clientControl != null && clientControl.ActiveDetailView != null &&
                clientControl.ActiveDetailView.fullView.fullNode == this)
                clientControl.ActiveDetailView.detailCanvas.InvalidateLayout();


            // If the rating menu has ever been created, it follows the new screen size.
            if (_ratingMenu != null)
                _ratingMenu.UpdatePosition(clientControl, _button9.height);
        }

        /// <summary>
        /// Decides which scrollbar markers to show. The measured canvas is the detail canvas while
        /// a detail view is active, and the full canvas otherwise.
        /// </summary>
        internal void UpdateScrollbarIndicators()
        {
            Canvas canvas = null;
            if (clientControl.ActiveView is DetailView)
                canvas = clientControl.ActiveDetailView.detailCanvas;
            else
                canvas = _fullCanvas;

            // With no canvas both markers are hidden; each visibility property is written only
            // when its value actually changes.
            if (canvas == null)
            {
                if (_scrollbarUp.visible)
                    _scrollbarUp.visible = false;
                if (_scrollbarDown.visible)
                    _scrollbarDown.visible = false;
            }
            else
            {
                // A pan of -0.5 keeps the up marker hidden, and a pan of -2 shows it.
                bool showUp = CurrentVerticalPan < -1f;
                if (_scrollbarUp.visible != showUp)
                    _scrollbarUp.visible = showUp;

                // With height 500 and available height 200: at pan -250, 500 - 250 - 1 = 249 >
                // 200, so the down marker shows; at pan -300 the result is 199, so it does not.
                bool showDown = canvas.height + CurrentVerticalPan - 1f > canvas.availableHeight;
                if (_scrollbarDown.visible != showDown)
                    _scrollbarDown.visible = showDown;
            }
        }

        /// <summary>
        /// Entry point for hot keys 1 to 3; the number travels as the event's sender, so a queued
        /// retry still carries it.
        /// </summary>
        internal void GoHotKey(int hotKey)
        {
            CONSTRAINT.REQUIRE(hotKey >= 1 && hotKey <= 3, "HotKey must be between 1 and 3");
            GoHotKeyImpl(new ClientEventArgs(hotKey));
        }

        private void GoHotKeyImpl(ClientEventArgs args)
        {
            // Unboxes the sender that GoHotKey stored; a sender of any other type would throw on
            // this cast.
            int hotKey = (int)args.sender;

            // While a transition runs, the call is queued with the same args and retried later;
            // every key handler below uses the same pattern.
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(GoHotKeyImpl), args);
                return;
            }

            // Ignored unless a full or detail view is active.
            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false)
                return;

            // Hot keys act on the canvas of whichever full or detail view is active, which in a
            // detail view is the detail canvas.
            Canvas canvas = null;
            if (clientControl.ActiveView is FullView)
                canvas = clientControl.ActiveFullView.fullNode.FullCanvas;
            else if (clientControl.ActiveView is DetailView)
                canvas = clientControl.ActiveDetailView.detailCanvas;

            if (canvas != null)
            {
                // The canvas maps the key's digit, for example "2", to a drawable id; an unmapped
                // key or a missing drawable does nothing.
                string focusId = canvas.getHotKeyId(hotKey.ToString());
                if (focusId != null)
                {
                    Drawable d = canvas.getDrawableById(focusId);
                    if (d != null)
                    {
                        // When no activity is returned, the click happens at once. Otherwise the
                        // drawable is stored in the activity's Tag, and VisibleAnimationFinished
                        // clicks it when the animation ends.
                        PActivity activity = d.EnsureVisible();
                        if (activity == null)
                            d.doClick();
                        else
                        {
                            activity.Tag = d;
                            activity.ActivityFinished = new ActivityFinishedDelegate(VisibleAnimationFinished);
                        }
                    }
                }
            }
        }

        private void VisibleAnimationFinished(PActivity activity)
        {
            // GoHotKeyImpl set Tag to the drawable before attaching this delegate.
            Drawable d = activity.Tag as Drawable;
            d.doClick();
        }

        /// <summary>
        /// Detaches the canvas, transform node, sponsor strip, line and MMA node and nulls them, so
        /// Tile reads null afterwards. The clip node and its scrollbar markers stay until the next
        /// SetFullCanvas replaces them.
        /// </summary>
        public void RemoveFullCanvas()
        {
            if (_fullCanvas != null)
            {
                // Expects the canvas to still have a parent.
                _fullCanvas.Parent.RemoveChild(_fullCanvas);
                _fullCanvas = null;
            }

            // The transform node reference is kept when the node has already been detached from
            // its parent.
            if (_transformNode != null && _transformNode.Parent != null)
            {
                _transformNode.Parent.RemoveChild(_transformNode);
                _transformNode = null;
            }

            if (_bgndBottomRect != null)
            {
                RemoveChild(_bgndBottomRect);
                _bgndBottomRect = null;
            }

            if (_bgndBottomLine != null)
            {
                RemoveChild(_bgndBottomLine);
                _bgndBottomLine = null;
            }

            if (_mmaNode != null)
            {
                RemoveChild(_mmaNode);
                _mmaNode = null;
            }
        }

        /// <summary>
        /// Lays the buttons out on the screen: 4, Z and 6 across the top row, 7 and 9 in the
        /// bottom corners with their labels centred on them, and the status text between them.
        /// </summary>
        private void UpdateUIPosition()
        {
            // The top row's height is that of the tallest of 4, Z and 6; heights 30, 36 and 30
            // give 36, which UpdateCanvasPosition uses as the canvas's y.
            _topUIRow = new SizeF(clientControl.ScreenDim.Width, Math.Max(_button4.height, Math.Max(_zButton.height, _button6.height)));

            _button4.X = 0;
            _button4.Y = 0;
            // Z is centred: a 240-wide screen and a 60-wide Z give X = 90.
            _zButton.X = _topUIRow.Width / 2 - _zButton.width / 2;
            _zButton.Y = 0;
            _button6.X = _topUIRow.Width - _button6.width;
            _button6.Y = 0;
            _button4.textBounds = Constants.BUTTON4_TEXT_BOUNDS;
            _button6.textBounds = Constants.BUTTON6_TEXT_BOUNDS;

            // Buttons 7 and 9 sit in the bottom corners, each with Y equal to the screen height
            // minus its own height.
            _button7.X = 0;
            _button7.Y = clientControl.ScreenDim.Height - _button7.height;
            _button9.X = _topUIRow.Width - _button9.width;
            _button9.Y = clientControl.ScreenDim.Height - _button9.height;

            // Each label is centred on its button; a 70-wide button with a 50-wide label gives an
            // X offset of 10. Changing a caption changes its width, which is why SetFullCanvas
            // runs this layout again after setting captions.
            _button7Text.X = _button7.X + (_button7.width - _button7Text.width) / 2;
            _button7Text.Y = _button7.Y + (_button7.height - _button7Text.height) / 2;
            _button9Text.X = _button9.X + (_button9.width - _button9Text.width) / 2;
            _button9Text.Y = _button9.Y + (_button9.height - _button9Text.height) / 2;

            _positionStatusText();
        }

        /// <summary>
        /// Bitmaps are reloaded and reassigned to the buttons before the two layout passes run.
        /// </summary>
        internal void ScreenDimensionsUpdated()
        {
            UpdateImages();
            UpdateButtonImages();

            UpdateUIPosition();
            UpdateCanvasPosition();
        }

        /// <summary>
        /// Loads the five button bitmap sets plus the X pair from a store folder chosen by
        /// StoreUIFullRes; a value R gives ids such as "/R/Full-4-Focused". Because the fields are
        /// static, the new bitmaps serve every FullNode, but a node's buttons show them only after
        /// UpdateButtonImages.
        /// </summary>
        private void UpdateImages()
        {
            // main buttons
            StorageNode store = ValsaVioControl.Store;
            string rootId = "/" + clientControl.StoreUIFullRes + "/";

            _button4Image = store.BitmapItem(rootId + "Full-4");
            _button4FocusedImage = store.BitmapItem(rootId + "Full-4-Focused");
            _button4DisabledImage = store.BitmapItem(rootId + "Full-4-Disabled");

            _zButtonImage = store.BitmapItem(rootId + "Full-Z");
            _zButtonFocusedImage = store.BitmapItem(rootId + "Full-Z-Focused");
            _zButtonDisabledImage = store.BitmapItem(rootId + "Full-Z-Disabled");

            _xButtonImage = store.BitmapItem(rootId + "Full-X");
            _xButtonFocusedImage = store.BitmapItem(rootId + "Full-X-Focused");

            _button6Image = store.BitmapItem(rootId + "Full-6");
            _button6FocusedImage = store.BitmapItem(rootId + "Full-6-Focused");
            _button6DisabledImage = store.BitmapItem(rootId + "Full-6-Disabled");


            _button7Image = store.BitmapItem(rootId + "Full-7");
            _button7FocusedImage = store.BitmapItem(rootId + "Full-7-Focused");
            _button7DisabledImage = store.BitmapItem(rootId + "Full-7-Disabled");

            _button9Image = store.BitmapItem(rootId + "Full-9");
            _button9FocusedImage = store.BitmapItem(rootId + "Full-9-Focused");
            _button9DisabledImage = store.BitmapItem(rootId + "Full-9-Disabled");
        }

        /// <summary>
        /// Copies the current static bitmaps into this node's five buttons; the X bitmaps are not
        /// assigned here.
        /// </summary>
        private void UpdateButtonImages()
        {
            _button4.EnabledBitmap = _button4Image;
            _button4.EnabledFocusedBitmap = _button4FocusedImage;
            _button4.DisabledBitmap = _button4DisabledImage;

            _zButton.EnabledBitmap = _zButtonImage;
            _zButton.EnabledFocusedBitmap = _zButtonFocusedImage;
            _zButton.DisabledBitmap = _zButtonDisabledImage;

            _button6.EnabledBitmap = _button6Image;
            _button6.EnabledFocusedBitmap = _button6FocusedImage;
            _button6.DisabledBitmap = _button6DisabledImage;

            _button7.EnabledBitmap = _button7Image;
            _button7.EnabledFocusedBitmap = _button7FocusedImage;
            _button7.DisabledBitmap = _button7DisabledImage;

            _button9.EnabledBitmap = _button9Image;
            _button9.EnabledFocusedBitmap = _button9FocusedImage;
            _button9.DisabledBitmap = _button9DisabledImage;
        }

        /// <summary>
        /// Runs once per instance from the constructor. The first instance finds _button4Image null
        /// and loads the shared bitmaps; every instance then builds its own buttons, labels and
        /// status text. ValsaVioControl.Store must be ready by then.
        /// </summary>
        protected virtual void LoadUI(int zoneNum)
        {
            StorageNode store = ValsaVioControl.Store;

            // images
            if (_button4Image == null)
            {
                // Scrollbar, rating, inappropriate and offer images come from a fixed common
                // folder, and UpdateImages does not reload them.
                string rootId = "/UI/Common/";

                _scrollbarUpImage = ValsaVioControl.Store.BitmapItem(rootId + "Scrollbar-Up");
                _scrollbarDownImage = ValsaVioControl.Store.BitmapItem(rootId + "Scrollbar-Down");

                _ratingStarSelectedFocusedImage = ValsaVioControl.Store.BitmapItem(rootId + "Rating-Star-Selected-Focused");
                _ratingStarSelectedRestImage = ValsaVioControl.Store.BitmapItem(rootId + "Rating-Star-Selected-Rest");
                _ratingStarUnselectedFocusedImage = ValsaVioControl.Store.BitmapItem(rootId + "Rating-Star-Unselected-Focused");
                _ratingStarUnselectedRestImage = ValsaVioControl.Store.BitmapItem(rootId + "Rating-Star-Unselected-Rest");
                _inappropriateFocusedImage = ValsaVioControl.Store.BitmapItem(rootId + "Inappropriateicon-Focused");
                _inappropriateRestImage = ValsaVioControl.Store.BitmapItem(rootId + "Inappropriateicon-Rest");

                // This fills the button sets, including _button4Image, so the guard above is false
                // for every later instance.
                UpdateImages();

                _offer1Image = store.BitmapItem(rootId + "Offer1");
                _offer2Image = store.BitmapItem(rootId + "Offer2");
            }

            // Buttons are built from the shared bitmaps and added in this order, so each one
            // paints above those added before it.
            _button4 = new KeyButton(_button4Image,
                                     _button4FocusedImage,
                                     _button4DisabledImage);
            _button4.id = "button4";
            _button4.textColor = Constants.BUTTON4_TEXT_COLOR;
            // Each button's click goes through a wrapper that checks the transition state and the
            // active view before acting.
            _button4.onClick += new ClientEventHandler(button4_onClick);
            AddChild(_button4);

            _zButton = new Button(ButtonType.simple,
                                  _zButtonImage,
                                  _zButtonFocusedImage,
                                  _zButtonDisabledImage);
            _zButton.id = "zbutton";
            AddChild(_zButton);
            _zButton.onClick += new ClientEventHandler(zButton_Click);

            _button6 = new KeyButton(_button6Image,
                                     _button6FocusedImage,
                                     _button6DisabledImage);
            _button6.id = "button6";
            _button6.textColor = Constants.BUTTON6_TEXT_COLOR;
            _button6.onClick += new ClientEventHandler(button6_onClick);
            AddChild(_button6);

            _button7 = new Button(ButtonType.simple,
                                  _button7Image,
                                  _button7FocusedImage,
                                  _button7DisabledImage);
            _button7.onClick += new ClientEventHandler(button7_onClick);
            _button7.textColor = Constants.BUTTON6_TEXT_COLOR;
            AddChild(_button7);

            // A separate, non-focusable, read-only label, so FocusRecurse never lands on it;
            // UpdateUIPosition positions it over button 7.
            _button7Text = new Text("Sponsor");
            _button7Text.focusable = false;
            _button7Text.editable = false;
            _button7Text.textColor = Constants.BUTTON6_TEXT_COLOR;
            AddChild(_button7Text);

            _button9 = new Button(ButtonType.simple, _button9Image,
                                  _button9FocusedImage,
                                  _button9DisabledImage);
            _button9.onClick += new ClientEventHandler(button9_onClick);
            _button9.textColor = Constants.BUTTON6_TEXT_COLOR;
            AddChild(_button9);

            _button9Text = new Text("Rate Tile");
            _button9Text.focusable = false;
            _button9Text.editable = false;
            _button9Text.textColor = Constants.BUTTON6_TEXT_COLOR;
            AddChild(_button9Text);

            // attach bevaviors for some buttons
            _button4Handler = new ClientEventHandler(FullNodeButton4ClickHandler);
            // These are only defaults; callers may swap them through Button4Handler and
            // Button6Handler, and a null handler makes the button do nothing.
            _button6Handler = new ClientEventHandler(FullNodeButton6ClickHandler);

            // content status status
            _content_status = new Text("up-to-date");
            // Starts as "up-to-date", matching the initial value of _refresh_state.
            _content_status.focusable = false;
            _content_status.editable = false;
            _content_status.textColor = new WrappedTypes.Color(140, 140, 140);
            _content_status.font = new WrappedTypes.Font("Segoe Condensed", 9f, FontStyle.Regular);
            AddChild(_content_status);

            // Runs before any canvas exists; UpdateCanvasPosition is not called until
            // SetFullCanvas.
            UpdateUIPosition();
        }

        private void button4_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(button4_onClick), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false)
                return;

            // The handler receives null args, so a replacement handler must not rely on its
            // argument.
            if (_button4Handler != null)
                _button4Handler(null);
        }

        private void FullNodeButton4ClickHandler(ClientEventArgs args)
        {
            clientControl.ShowSearch();
        }

        private void FullNodeButton6ClickHandler(ClientEventArgs args)
        {
            clientControl.ShowP2P();
        }

        private void button7_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(button7_onClick), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false)
                return;

            // Maps the tile's type to a metric name; any type other than full or subleased is
            // reported as "split".
            string sType;
            if (this.Tile.type == TileType.full)        sType = "full";
            else if (this.Tile.type == TileType.subleased) sType = "subleased";
            else sType = "split";

            // Subleased and split tiles behave as if the MMA node was clicked; only full tiles log
            // an "action1" metric and hand the click to the tile.
            if (sType == "subleased" || sType == "split")
            {
                _mmaNode_onClick(null);
            }
            else
            {
                Metrics.CreateAction(this.Tile.id, this.Tile.Instance, "action1", sType, "url", "", "");

                this.Tile.OnButton7Click();
            }
        }

        private void button9_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(button9_onClick), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false)
                return;

            // The menu is built on first use and then reused; closing it detaches it but keeps the
            // object.
            if (_ratingMenu == null)
            {
                _ratingMenu = new RatingMenu(_ratingStarSelectedFocusedImage, _ratingStarSelectedRestImage,
                                    _ratingStarUnselectedFocusedImage, _ratingStarUnselectedRestImage,
                                    _inappropriateFocusedImage, _inappropriateRestImage,
                                    clientControl,
                                    _button9.height, this);
                _ratingMenu.CanAcceptInput = true;      // this is a hack because throughout widget/drawable framework the CanAcceptInput state way too fragile
            }

            // Parent shows whether the menu is attached, so a second press on 9 closes it through
            // HideRatingMenu, which also sends the rating.
            if (_ratingMenu.Parent == null)
            {
                _ratingMenu.Reset();

                _ratingMenuDisplayed = true;

                // Raising 9, Z and the control to the menu's priority makes MoveFocus and
                // FocusRecurse accept only drawables at that level, so focus stays among the menu,
                // button 9 and Z.
                AddChild(_ratingMenu);

                // remap some focuses so we stay inside the rating menu

                _button9.FocusPriority = Constants.RATING_MENU_FOCUS_PRIORITY;
                _zButton.FocusPriority = Constants.RATING_MENU_FOCUS_PRIORITY;          // for swath
                clientControl.FocusPriority = Constants.RATING_MENU_FOCUS_PRIORITY;

                // Set to true again because HideRatingMenu clears it when the menu closes, and its
                // guard relies on it being true.
                _ratingMenu.CanAcceptInput = true;
            }
            else
            {
                HideRatingMenu();
            }
        }

        private void _mmaNode_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(_mmaNode_onClick), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false)
                return;

            // Always launched with "split", whatever the tile type; MMAId must be set, because
            // ToString is called on it.
            this.Tile.genericLauncher(this.MMAId.ToString(), "split", this.MMAURL, this.MMAAction);
        }

        /// <summary>
        /// Unlike the other buttons, this one is also accepted in a dialog view; it closes the
        /// rating menu if that is attached, and otherwise pops the current view.
        /// </summary>
        internal void zButton_Click(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(zButton_Click), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false &&
                (clientControl.ActiveView is DialogView) == false)
                return;

            if (_ratingMenu != null && _ratingMenu.Parent != null)
            {
                HideRatingMenu();
            }
            else
            {
                clientControl.PopView();
            }
        }

        private void button6_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(button6_onClick), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
                (clientControl.ActiveView is DetailView) == false)
                return;

            if (_button6Handler != null)
                _button6Handler(null);
        }

        #region Event Handler Accessors

        /// <summary>
        /// Replacing this changes what button 4 does whenever its wrapper accepts a click; null
        /// makes the button do nothing.
        /// </summary>
        internal ClientEventHandler Button4Handler
        {
            get
            {
                return _button4Handler;
            }
            set
            {
                _button4Handler = value;
            }
        }

        internal ClientEventHandler Button6Handler
        {
            get
            {
                return _button6Handler;
            }
            set
            {
                _button6Handler = value;
            }
        }

        #endregion Event Handler Accessors

        #region Rating

        /// <summary>
        /// Expects button9_onClick to have created the menu already. Closing always sends the
        /// rating, whether 9 or Z closed the menu.
        /// </summary>
        internal void HideRatingMenu()
        {
            if (_ratingMenu.CanAcceptInput)                 // you can be called twice if the button gets pressed twice
            {
                _ratingMenu.CanAcceptInput = false;         // prevent further processing

                _ratingMenu.SendRating();

                _ratingMenuDisplayed = false;

                RemoveChild(_ratingMenu);

                // re-enable buttons for normal menu navigation
                _button9.FocusPriority = _button6.FocusPriority;
                // Priorities return to button 6's value, which the menu never raised, so the
                // control and the two raised buttons go back to the normal level.
                _zButton.FocusPriority = _button6.FocusPriority;
                clientControl.FocusPriority = _button6.FocusPriority;

                // Focus returns to button 9, the button that opened the menu.
                Focus = _button9;
            }
        }

        #endregion Rating

        internal ZoneNode ZoneNode
        {
            get
            {
                return _zoneNode;
            }
            set
            {
                _zoneNode = value;
            }
        }

        #region Keys and Focus

        /// <summary>
        /// Bundles a move request so MoveFocusImpl can queue it and replay it after a transition;
        /// the base sender is null.
        /// </summary>
        internal class MoveFocusArgs : ClientEventArgs
        {
            internal FocusDir Dir;
            internal PNode Container;
            internal Canvas Canvas;

            internal MoveFocusArgs(FocusDir dir, PNode container, Canvas canvas)
                : base(null)
            {
                Dir = dir;
                Container = container;
                Canvas = canvas;
            }
        }

        internal enum FocusDir { Left = 0, Right, Up, Down }

        /// <summary>
        /// Setting Focus always pans the canvas when needed; MoveFocus calls SetFocus with doPan
        /// false because it works out its own pan.
        /// </summary>
        public Drawable Focus
        {
            get
            {
                return _focus;
            }
            set
            {
                SetFocus(value, true);
            }
        }

        /// <summary>
        /// Clicks the focused drawable; with no focus it does nothing.
        /// </summary>
        internal void ClickFocus()
        {
            if (_focus != null)
                _focus.doClick();
        }

        /// <summary>
        /// Swaps the focus, notifies both drawables, and can pan a canvas so the new focus is fully
        /// visible. The remembered pan strip is cleared on every actual change.
        /// </summary>
        private void SetFocus(Drawable newFocus, bool doPan)
        {
            // The same focus again triggers no notifications and no pan, and pannedFocusBounds is
            // kept.
            if (_focus == newFocus)
                return;

            Drawable lastFocus = _focus;

            // _focus is updated before the callbacks run, so they already see the new value
            // through Focus.
            _focus = newFocus;

            if (lastFocus != null)
                lastFocus.OnFocusLost();

            if (newFocus != null)
            {
                newFocus.OnFocusGained();

                Canvas newCanvas = newFocus.canvas;
                if (newCanvas != null)
                {
                    if (doPan)
                    {
                        // Focus bounds are in canvas coordinates, the same as VisibleBounds. With
                        // the view at 100..300 and the focus at 280..320, t = 300 - 320 = -20,
                        // panning the content up by 20; a focus starting at 80 gives t = 20. A
                        // focus that sticks out at both ends is aligned by its bottom edge.
                        RectangleF newFocusBounds = GetCanvasBounds(newFocus);
                        RectangleF cropBounds = newCanvas.VisibleBounds;

                        float t = 0f;
                        if (ClientUtil.RectangleContainsRectangle(cropBounds, newFocusBounds) == false)
                        {
                            if (newFocusBounds.Y + newFocusBounds.Height > cropBounds.Y + cropBounds.Height)
                                t = (cropBounds.Y + cropBounds.Height) - (newFocusBounds.Y + newFocusBounds.Height);
                            else if (newFocusBounds.Y < cropBounds.Y)
                                t = cropBounds.Y - newFocusBounds.Y;
                        }

                        // Moves of less than one unit are skipped.
                        if (Math.Abs(t) >= 1f)
                            PanCanvas(newCanvas, t, true);
                    }
                }
            }

            // The remembered strip only describes the spot left by a focus-less pan, so any focus
            // change forgets it by zeroing its size.
            pannedFocusBounds.Width = 0;
            pannedFocusBounds.Height = 0;
        }

        /// <summary>
        /// Queued entry point for focus moves: it is retried during transitions and runs only in
        /// full, detail or dialog views; other kinds of ClientEventArgs are ignored.
        /// </summary>
        internal void MoveFocusImpl(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(MoveFocusImpl), args);
                return;
            }

            if ((clientControl.ActiveView is FullView) == false &&
               (clientControl.ActiveView is DetailView) == false &&
               (clientControl.ActiveView is DialogView) == false)
                return;

            if (args is MoveFocusArgs)
            {
                MoveFocusArgs mfa = args as MoveFocusArgs;
                MoveFocus(mfa.Dir, mfa.Container, mfa.Canvas);
            }
        }

        /// <summary>
        /// Chooses the next focus for an arrow key. Left and right first try the top row 4, Z, 6 in
        /// order; if that gives nothing, an open rating menu gets the key; otherwise a geometric
        /// search runs, which may pan the canvas instead of moving the focus, or as well as moving
        /// it.
        /// </summary>
        internal void MoveFocus(FocusDir dir, PNode container, Canvas canvas)
        {
            Drawable newFocus = null;

            // handle left/right in the context of the zone buttons
            switch (dir)
            {
                // Left from Z goes to 4 and left from 6 goes to Z, but only when the target is
                // enabled; left from 4 and right from 6 fall through to the general search.
                case FocusDir.Left:
                    if (Focus == _zButton)
                    {
                        if (_button4.enabled)
                            newFocus = _button4;
                    }
                    else if (Focus == _button6)
                    {
                        if (_zButton.enabled)
                            newFocus = _zButton;
                    }
                    break;

                case FocusDir.Right:
                    if (Focus == _button4)
                    {
                        if (_zButton.enabled)
                            newFocus = _zButton;
                    }
                    else if (Focus == _zButton)
                    {
                        if (_button6.enabled)
                            newFocus = _button6;
                    }
                    break;
            }

            if (newFocus != null)
            {
                // A top-row target below the control's focus priority is refused, and the key is
                // then consumed with no effect; for example, while the rating menu is open, Right
                // from Z to 6 does nothing.
                if (newFocus.FocusPriority >= clientControl.FocusPriority)
                    SetFocus(newFocus, true);
            }
            else
            {
                // if the rating menu is up, focus to it
                if (_ratingMenuDisplayed)
                {
                    // If the menu cannot move within itself in that direction, focus falls back to
                    // button 9.
                    if (_ratingMenu.MoveFocus(dir, _focus) == false)
                        Focus = _button9;
                }
                else
                {
                    // Running activities are terminated first, and the positions below are then
                    // read from where the nodes currently stand.
                    clientControl.TerminateActivities();

                    float stripBar;
                    RectangleF strip;
                    // The reference strip is the focus's global bounds; with no focus it is the
                    // strip remembered after a focus-less pan, and failing that, this node's whole
                    // area.
                    if (_focus != null)
                    {
                        PNode p = _focus;
                        RectangleF originalBounds = p.Bounds;
                        RectangleF newBounds = new RectangleF(originalBounds.X, originalBounds.Y, originalBounds.Width, originalBounds.Height);
                        strip = p.LocalToGlobal(newBounds);
                    }
                    else if (pannedFocusBounds.Width > 0)
                        strip = pannedFocusBounds;
                    else
                        strip = GlobalFullBounds;

                    ClientUtil.PointF ctr = new ClientUtil.PointF(strip.X + strip.Width / 2, strip.Y + strip.Height / 2);

                    // Horizontal moves are searched against the x of the strip's centre, vertical
                    // moves against its y; a focus at 20,100 sized 40 by 20 gives a bar of 40 for
                    // left/right and 110 for up/down.
                    if (dir == FocusDir.Left || dir == FocusDir.Right)
                        stripBar = ctr.X;
                    else
                        stripBar = ctr.Y;

                    float minDist = float.MaxValue;

                    // Pan-aware handling applies only in a full or detail view whose tile is not
                    // waiting on the network; in a dialog view, or while waiting, focus moves
                    // without any pan.
                    bool checkIfAlreadyVisible = ((clientControl.ActiveView is FullView || clientControl.ActiveView is DetailView)
                                                   && this.Tile.WaitingOnNetwork == false);

                    bool forceAnim = false;

                    // The visible part of the canvas in canvas coordinates; canvas must be
                    // non-null here even when the pan branch is skipped.
                    RectangleF cropBounds = canvas.VisibleBounds;
                    float visibleSpaceY = 0f;

                    if (checkIfAlreadyVisible)
                    {
                        // The pan logic is considered when nothing is focused, when the focus is
                        // on a canvas, or when the key moves from a top or bottom button onto the
                        // canvas.
                        if (Focus == null || Focus.canvas != null || MovingOnToCanvas(dir))
                        {
                            // Entering from the top row takes the canvas's default upper focus,
                            // and entering from below takes its default lower focus.
                            if (MovingOnToCanvas(dir))
                            {
                                if (dir == FocusDir.Down)
                                    newFocus = canvas.GetDefaultUpperFocus();
                                else if (dir == FocusDir.Up)
                                    newFocus = canvas.GetDefaultLowerFocus();
                            }

                            // Without a usable default, the nearest candidate inside the canvas is
                            // searched for.
                            if (newFocus == null || newFocus.FocusPriority < clientControl.FocusPriority)
                                newFocus = FocusRecurse(canvas, dir, stripBar, ctr, ref minDist, null);

                            RectangleF newFocusBounds = GetCanvasBounds(newFocus);

                            // A missing candidate, or one not fully visible, leads to a pan; h is
                            // the distance to scroll and ends up positive for either direction.
                            if (newFocus == null || ClientUtil.RectangleContainsRectangle(cropBounds, newFocusBounds) == false)
                            {
                                // Pan limits depend on the tile type; ch = 400 gives maxPan 360
                                // and minPanBeforeBump 100.
                                float ch = this.Tile.TileType == TileType.full ? clientControl.FullCanvasHeight : clientControl.FullCanvasSplitHeight;
                                float maxPan = 9.0f * ch / 10;
                                float minPanBeforeBump = ch / 4;

                                float h = 0f;

                                // Up: with no candidate, h = cropBounds.Y scrolls back to the top.
                                // With a candidate and no remembered strip, h brings its top or
                                // bottom edge into view. After a focus-less pan, h is measured
                                // from the remembered strip instead.
                                if (dir == FocusDir.Up)
                                {
                                    if (newFocus == null)
                                        h = cropBounds.Y;
                                    else
                                    {
                                        if (pannedFocusBounds.Width == 0)
                                        {
                                            if (newFocusBounds.Y < cropBounds.Y)
                                                h = cropBounds.Y - newFocusBounds.Y;
                                            else if (newFocusBounds.Y + newFocusBounds.Height > cropBounds.Y + cropBounds.Height)
                                                h = (newFocusBounds.Y + newFocusBounds.Height) - (cropBounds.Y + cropBounds.Height);
                                        }
                                        else
                                        {
                                            RectangleF pnb = canvas.GlobalToLocal(pannedFocusBounds);

                                            h = pnb.Y - newFocusBounds.Y;
                                        }
                                    }
                                }
                                else if (dir == FocusDir.Down)
                                {
                                    // Down: with no candidate, h is the gap between the visible
                                    // bottom and the canvas bottom, which is zero or negative. The
                                    // other cases mirror Up, and h is negated below so that it is
                                    // positive too.
                                    if (newFocus == null)
                                        h = (cropBounds.Y + cropBounds.Height) - (canvas.Bounds.Y + canvas.Bounds.Height);
                                    else
                                    {
                                        if (pannedFocusBounds.Width == 0)
                                        {
                                            if (newFocusBounds.Y < cropBounds.Y)
                                                h = newFocusBounds.Y - cropBounds.Y;
                                            else if (newFocusBounds.Y + newFocusBounds.Height > cropBounds.Y + cropBounds.Height)
                                                h = (cropBounds.Y + cropBounds.Height) - (newFocusBounds.Y + newFocusBounds.Height);
                                        }
                                        else
                                        {
                                            RectangleF pnb = canvas.GlobalToLocal(pannedFocusBounds);

                                            h = (pnb.Y + pnb.Height) - (newFocusBounds.Y + newFocusBounds.Height);
                                        }
                                    }

                                    h *= -1;
                                }

                                // Long scrolls are capped at maxPan unless the excess is small.
                                // With ch 400, h = 420 exceeds the cap by 60, which is under 100,
                                // so the full 420 is panned; h = 500 exceeds it by 140, so only
                                // 360 is panned.
                                if (h > maxPan)
                                {
                                    if (h - maxPan < minPanBeforeBump)
                                        visibleSpaceY = h;
                                    else
                                        visibleSpaceY = maxPan;
                                }
                                else
                                    visibleSpaceY = h;

                                // A capped pan sets forceAnim: the candidate is still off screen,
                                // so the focus is not moved and only the canvas scrolls.
                                if (visibleSpaceY < h)
                                    forceAnim = true;

                                if (visibleSpaceY >= 1f)
                                {
                                    // The strip is remembered shifted by one strip height in the
                                    // direction of travel, and serves as the search origin for the
                                    // next key press.
                                    if (_focus != null)
                                    {
                                        pannedFocusBounds = strip;

                                        if (dir == FocusDir.Up)
                                            pannedFocusBounds.Y -= strip.Height;
                                        else
                                            pannedFocusBounds.Y += strip.Height;
                                    }

                                    // With no candidate, or with a capped pan, the focus is
                                    // cleared, so the view scrolls with nothing focused.
                                    if (newFocus == null || forceAnim)
                                    {
                                        // Clearing the focus forgets the remembered strip, so it
                                        // is kept across the clear.
                                        RectangleF remembered = pannedFocusBounds;
                                        Focus = null;
                                        pannedFocusBounds = remembered;
                                    }
                                }

                                // A downward move needs a negative offset change, which moves the
                                // content up.
                                if (dir == FocusDir.Down)
                                    visibleSpaceY *= -1;
                            }
                        }
                    }

                    // When the pan is not capped, focus still moves; if nothing was found on the
                    // canvas, the whole container is searched.
                    if (forceAnim == false)
                    {
                        if (newFocus == null)
                        {
                            minDist = float.MaxValue;
                            newFocus = FocusRecurse(container, dir, stripBar, ctr, ref minDist, null);
                        }

                        if (newFocus != null)
                        {
                            // For a target on a canvas, the pan is recomputed to fit it exactly,
                            // replacing any value set above; a visible bottom of 300 and a target
                            // bottom of 340 give -40.
                            if (checkIfAlreadyVisible && newFocus.canvas != null)
                            {
                                RectangleF newFocusBounds = GetCanvasBounds(newFocus);

                                if (ClientUtil.RectangleContainsRectangle(cropBounds, newFocusBounds) == false)
                                {
                                    if (newFocusBounds.Y + newFocusBounds.Height > cropBounds.Y + cropBounds.Height)
                                        visibleSpaceY = (cropBounds.Y + cropBounds.Height) - (newFocusBounds.Y + newFocusBounds.Height);
                                    else if (newFocusBounds.Y < cropBounds.Y)
                                        visibleSpaceY = cropBounds.Y - newFocusBounds.Y;
                                }
                            }
                        }

                        // doPan is false because the pan is applied below in a single step.
                        if (newFocus != null)
                            SetFocus(newFocus, false);
                    }

                    // Pans of at least one unit are animated; otherwise only the scrollbar markers
                    // are refreshed, which PanCanvas would have done at its end.
                    if (Math.Abs(visibleSpaceY) >= 1f)
                        PanCanvas(canvas, visibleSpaceY, true);
                    else
                        UpdateScrollbarIndicators();
                }
            }
        }


        /// <summary>
        /// Converts a node's bounds into the coordinates of its nearest Canvas ancestor by applying
        /// each local-to-parent transform up to that canvas, but not the canvas's own; with no
        /// canvas ancestor it goes up to the root. A null node yields an empty rectangle at the
        /// origin.
        /// </summary>
        internal RectangleF GetCanvasBounds(PNode f)
        {
            RectangleF newFocusBounds = new RectangleF();

            if (f != null)
            {
                newFocusBounds = f.Bounds;

                PNode parent = f;

                do
                {
                    newFocusBounds = parent.LocalToParent(newFocusBounds);
                    parent = parent.Parent;
                } while (parent != null && (parent is Canvas) == false);
            }

            return newFocusBounds;
        }

        internal void PanCanvas(Canvas canvas, float dy, bool animation)
        {
            // Text.StartPan must be matched by Text.EndPan in PanAnimationFinished, which every
            // path reaches, also when the offset is unchanged.
            Text.StartPan();

            // Inside this node the transform node is moved; any canvas whose parent is not this
            // node's transform node, such as a detail canvas, is moved itself.
            PNode objToPan = canvas.Parent;
            if (objToPan != _transformNode)
                objToPan = canvas;

            // The offset is clamped so it never exceeds 0 and never scrolls past the bottom of the
            // content. With available height 200, height 500, offset -250 and dy -100, the result
            // is -350, which is clamped to 200 - 500 = -300.
            float newOffY = objToPan.OffsetY + dy;

            if (newOffY > 0f)
                newOffY = 0f;

            if (canvas.availableHeight - newOffY > canvas.height)
                newOffY = canvas.availableHeight - canvas.height;

            if (objToPan.OffsetY != newOffY)
            {
                // 350 when animated, otherwise 0.
                int animDur = animation ? 350 : 0;

                PActivity activity = objToPan.AnimateToPositionScaleRotation(objToPan.OffsetX, newOffY, 1f, 0f, animDur);
                // With no activity the move is already done, so the finishing step runs at once.
                // Otherwise the activity is registered, and InTransition makes the key handlers
                // queue their events until PanAnimationFinished clears it.
                if (activity == null)
                    PanAnimationFinished(null);
                else
                {
                    activity.ActivityFinished = new ActivityFinishedDelegate(PanAnimationFinished);
                    clientControl.Activities.Add(activity);
                    clientControl.InTransition = true;
                }
            }
            else
                PanAnimationFinished(null);
        }

        /// <summary>
        /// The shared end of every pan: it unregisters the activity, clears InTransition, refreshes
        /// the markers and closes the Text pan opened in PanCanvas.
        /// </summary>
        private void PanAnimationFinished(PActivity activity)
        {
            if (activity != null)
            {
                clientControl.Activities.Remove(activity);
                clientControl.InTransition = false;
            }

            UpdateScrollbarIndicators();

            Text.EndPan(clientControl);
        }


        /// <summary>
        /// True when the key moves from a button onto the canvas: up from the MMA node when there
        /// is one, otherwise up from 7 or 9, and down from any of 4, Z or 6.
        /// </summary>
        private bool MovingOnToCanvas(FocusDir dir)
        {
            switch (dir)
            {
                case FocusDir.Up:
                    if (MMANode == null)
                        return Focus == Button7 || Focus == Button9;
                    else
                        return Focus == MMANode;

                case FocusDir.Down:
                    return Focus == Button4 || Focus == ZButton || Focus == Button6;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the best focus candidate under parent. An explicit neighbour id on the current
        /// focus wins if it names a focusable, visible drawable of high enough priority beneath
        /// parent. Otherwise every descendant is tested depth first, and the one with the smallest
        /// DistSq is kept; minDist is passed by reference, so the minimum is shared across the
        /// whole recursion.
        /// </summary>
        private Drawable FocusRecurse(PNode parent, FocusDir dir, float bar, ClientUtil.PointF ctr, ref float minDist, Drawable focusWidget)
        {
            // priority of focus navigation
            int requiredPriority = clientControl.FocusPriority;

            if (Focus != null)
            {
                string id = null;

                switch (dir)
                {
                    case FocusDir.Left:
                        id = Focus.leftFocusId;
                        break;

                    case FocusDir.Right:
                        id = Focus.rightFocusId;
                        break;

                    case FocusDir.Up:
                        id = Focus.upFocusId;
                        break;

                    case FocusDir.Down:
                        id = Focus.downFocusId;
                        break;
                }

                Drawable newFocus = null;
                if (id != null)
                {
                    // Neighbour ids are always looked up in the full canvas.
                    newFocus = FullCanvas.getDrawableById(id);
                    if (newFocus != null)
                    {
                        if (newFocus.focusable == false || newFocus.Visible == false || 
                            newFocus.FocusPriority < requiredPriority)
                            newFocus = null;
                    }
                }

                // The explicit target must lie within the subtree being searched; otherwise the
                // geometric search runs.
                if (newFocus != null && parent.IsAncestorOf(newFocus))
                    return newFocus;
            }

            if (parent == null)
                return null;

            if (parent.ChildrenCount > 0)
            {
                foreach (PNode node in parent.ChildrenReference)
                {
                    if (node is Drawable)
                    {
                        Drawable d = node as Drawable;

                        // The current focus and any hidden, unfocusable or low-priority node are
                        // skipped, but their children are still searched below.
                        if (d != _focus &&
                            d.focusable == true &&
                            node.Visible == true &&
                            d.FocusPriority >= requiredPriority)
                        {
                            RectangleF globalNodeBounds = node.LocalToGlobal(d.Bounds);

                            bool inStrip = false;

                            // A candidate must lie wholly beyond the bar in the direction of
                            // travel: for Left its right edge must be left of the bar, and for
                            // Down its top must be below the bar.
                            switch (dir)
                            {
                                case FocusDir.Left:
                                    {
                                        float x = globalNodeBounds.X + globalNodeBounds.Width;
                                        if (x < bar)
                                            inStrip = true;
                                    }

                                    break;

                                case FocusDir.Right:
                                    {
                                        float x = globalNodeBounds.X;
                                        if (x > bar)
                                            inStrip = true;
                                    }

                                    break;

                                case FocusDir.Up:
                                    {
                                        float y = globalNodeBounds.Y + globalNodeBounds.Height;
                                        if (y < bar)
                                            inStrip = true;
                                    }

                                    break;

                                case FocusDir.Down:
                                    {
                                        float y = globalNodeBounds.Y;
                                        if (y > bar)
                                            inStrip = true;
                                    }
                                    break;
                            }

                            if (inStrip)
                            {
                                bool isVisible = true;
                                {
                                    // A drawable on a canvas is chosen only if its own Bounds fit
                                    // inside the canvas's Bounds.
                                    Canvas canvas = d.canvas;
                                    if (canvas != null)
                                    {
                                        if (ClientUtil.RectangleContainsRectangle(canvas.Bounds, d.Bounds) == false)
                                            isVisible = false;
                                    }
                                }

                                float newDist = DistSq(dir, ctr, globalNodeBounds);
                                if (isVisible && newDist < minDist)
                                {
                                    minDist = newDist;
                                    focusWidget = d;
                                }
                            }
                        }
                    }

                    // Every child is descended into, whether it is a drawable or not, and the best
                    // candidate so far is passed down and returned.
                    focusWidget = FocusRecurse(node, dir, bar, ctr, ref minDist, focusWidget);
                }
            }
            return focusWidget;
        }

        /// <summary>
        /// Scores a candidate by its edge distance from the strip centre: zero on any axis where
        /// the centre falls inside the candidate, with the axis across the move weighted by 4.
        /// Moving Right from (100,50), a node at X 150..190, Y 70..90 scores 50² + (20·4)² = 8900,
        /// while one at X 160..200, Y 40..60 scores 60² = 3600 and wins.
        /// </summary>
        private float DistSq(FocusDir dir, ClientUtil.PointF ctr, RectangleF nodeBounds)
        {
            float nodeCtrX = nodeBounds.X + nodeBounds.Width / 2;
            float nodeCtrY = nodeBounds.Y + nodeBounds.Height / 2;

            float dx = Math.Min(Math.Abs(nodeBounds.X - ctr.X), Math.Abs(nodeBounds.X + nodeBounds.Width - ctr.X));
            if (ctr.X > nodeBounds.X && ctr.X < nodeBounds.X + nodeBounds.Width)
                dx = 0.0f;

            float dy = Math.Min(Math.Abs(nodeBounds.Y - ctr.Y), Math.Abs(nodeBounds.Y + nodeBounds.Height - ctr.Y));
            if (ctr.Y > nodeBounds.Y && ctr.Y < nodeBounds.Y + nodeBounds.Height)
                dy = 0.0f;

            if (dir == FocusDir.Left || dir == FocusDir.Right)
                dy *= 4;
            else
                dx *= 4;

            float d = dx * dx + dy * dy;
            return d;
        }

        #region Panning

        /// <summary>
        /// Paints nothing of its own; when the paint scale is within 0.01 of 1, it resets the
        /// graphics transform.
        /// </summary>
        protected override void Paint(GARREREN.LORRILIO.PocketPiccolo.Util.PPaintContext paintContext)
        {
            float scale = paintContext.Scale;
            if (scale > 0.99f && scale < 1.01f)
            {
                paintContext.Graphics.ResetMatrix();
            }
        }

        #endregion Panning

        #endregion Keys and Focus


        #region Content Status

        /// <summary>
        /// Pass the network response to us so we can track whether we
        /// """receive""" our content from the network (in the case 
        /// where we actually make network calls, right now).  Used to
        /// produce the content status indicator.
        /// </summary>
        /// <param name="syncTree">network/sync layer which talks to the network</param>
        public void AddEventHandlers2SyncTree(SyncTree syncTree)
        {
            // Each call allocates a fresh table of pending syncs and subscribes the three
            // handlers, which all read that table, so this must run before the tree starts
            // syncing.
            if (syncTree == null)
                LOG.INFO("[FULLNODE] AddEventHandlers2SyncTree: syncTree can't be null.");
            else
            {
                _syncs_onNetwork = new Hashtable();

                syncTree.onFailed += new ClientEventHandler(_syncSet_onFailed);
                syncTree.onSyncStartedEvent += new ClientEventHandler(_syncSet_onNetworkStart);
                syncTree.onSucceeded += new ClientEventHandler(_syncSet_onSucceeded);

            }
        }

        private void _syncSet_onSucceeded(ClientEventArgs args)
        {
            SyncTree syncTree = args.sender as SyncTree;

            // Pending syncs are keyed by the tree's hash code; a success for an unknown key is
            // only logged.
            if (_syncs_onNetwork.ContainsKey(syncTree.GetHashCode()) == false)
                LOG.INFO("[FULLNODE] _syncSet_onSucceeded:  Unmatched sync - _syncSet_onNetworkStart never called. [SYNCTREE] " + syncTree.ToString());
            else
            {
                _syncs_onNetwork.Remove(syncTree.GetHashCode());

                // Only the last pending success while the state is UPDATING restores "up-to-date";
                // after a failure the text stays "network issue" until a new start. For example,
                // if A and B start, A fails and B then succeeds, the text remains "network issue".
                if (_refresh_state == CONTENT_STATUS.UPDATING &&
                    _syncs_onNetwork.Count == 0)
                {
                    _refresh_state = CONTENT_STATUS.UP_TO_DATE;
                    _content_status.text = "up-to-date";
                    _positionStatusText();
                }
            }

        }

        private void _syncSet_onNetworkStart(ClientEventArgs args)
        {
            SyncTree syncTree = args.sender as SyncTree;

            // A repeated start for the same tree is counted once; the stored value is only a
            // placeholder.
            if (_syncs_onNetwork.ContainsKey(syncTree.GetHashCode()) == false)
                _syncs_onNetwork.Add(syncTree.GetHashCode(), "no_op");

            // From up-to-date or network issue the state becomes updating; while it is already
            // updating, nothing changes.
            switch (_refresh_state)
            {
                case CONTENT_STATUS.UP_TO_DATE:
                case CONTENT_STATUS.NETWORK_ISSUE:
                    _refresh_state = CONTENT_STATUS.UPDATING;
                    _content_status.text = "updating";
                    _positionStatusText();
                    break;
            }
        }

        private void _syncSet_onFailed(ClientEventArgs args)
        {
            SyncTree synctree = args.sender as SyncTree;

            if (_syncs_onNetwork.ContainsKey(synctree.GetHashCode()) == false)
                LOG.INFO("[FULLNODE] _syncSet_onFailed:  Unmatched sync - _syncSet_onNetworkStart never called. [SYNCTREE] " + synctree.ToString());
            else
            {
                _syncs_onNetwork.Remove(synctree.GetHashCode());

                LOG.INFO("[FULLNODE] _syncSet_onFailed:  FAILED SYNC : " + synctree.ToString());

                // A single failure shows "network issue", even while other syncs are still
                // pending.
                _refresh_state = CONTENT_STATUS.NETWORK_ISSUE;
                _content_status.text = "network issue";
                _positionStatusText();
            }
        }

        /// <summary>
        /// Centres the status text on the screen, 1 unit above the bottom edge; a 240-wide screen
        /// and a 60-wide text give X 90. It runs after every text change because the width follows
        /// the text.
        /// </summary>
        private void _positionStatusText()
        {
            float x_delta = _content_status.width / 2;
            float screen_midpointX = (clientControl.ScreenDim.Width / 2);

            _content_status.X = screen_midpointX - x_delta;
            _content_status.Y = clientControl.ScreenDim.Height - _content_status.height - 1;
        }

        #endregion Content Status
    }
}
