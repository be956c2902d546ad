/*
 * Lays out one zone of the zoom-space overview as a scene-graph node. Each zone holds a grid of up
 * to four thumbnail canvases, each wrapped in a clipping node, plus decoration bars, a centred
 * numbered button and flashing borders for quartiles waiting on the network. ZoomSpaceNode works
 * out its size and position from the screen resolution and the control's gap and offset settings,
 * PositionThumbView places each clip inside it, and ScreenDimensionsUpdated repeats both steps
 * when the screen changes. Mouse clicks and ZoomSpaceView's key handling both lead into
 * ActivateZone, which focuses the zone and pushes a ZoneView. ZoomSpaceView tracks the focused
 * zone (0 for the zero menu, -1 for none), moves it with the arrow keys, bounces at grid edges and
 * forwards load, activate and unload calls to every thumbnail canvas. Calls that arrive during a
 * view transition are queued on the control and replayed later.
 */
using System.Drawing;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using GARREREN.LORRILIO.PocketPiccolo.Events;

using PointF = GARREREN.LORRILIO.PocketPiccolo.Util.PointF;
using ColorWrapper = ValsaVio.Client.WrappedTypes.Color;
using FontWrapper = ValsaVio.Client.WrappedTypes.Font;

namespace ValsaVio.Client
{
	/// <summary>
	/// One node per zone. Its children are the decoration node, the zone button, one PClip per
	/// filled quartile and any waiting indicators, and its bounds are set from the union of those
	/// children.
	/// </summary>
	public class ZoomSpaceNode : PNode
	{
        /// <summary>
        /// Label colours for the zone button: white normally and dark grey when focused. The dark
        /// shadow is drawn one pixel down and right of the label.
        /// </summary>
        static ColorWrapper DEFAULT_LABEL_TEXT_COLOR = new ColorWrapper(255, 255, 255);
        static ColorWrapper DEFAULT_LABEL_TEXT_FOCUSED_COLOR = new ColorWrapper(51, 51, 51);
        static ColorWrapper DEFAULT_LABEL_TEXT_SHADOW_COLOR = new ColorWrapper(51, 51, 51);

        ValsaVioControl _clientControl;
        internal ValsaVioControl clientControl
        { get { return _clientControl; } }
        ZoomSpaceView _zoomSpaceView;
        ZoneNode  _zoneNode;

        ZoomSpaceButton _flower;

        PNode       _decorationNode;
        /// <summary>
        /// These arrays are indexed directly by quartile number, and the loops here read only slots
        /// 1 to 4, which is why the arrays are sized five. A slot stays null until AddThumbCanvas
        /// fills it, and becomes null again after RemoveThumbCanvas.
        /// </summary>
        PClip[]     _clipNodes;
        Canvas[]    _thumbCanvases;
        /// <summary>
        /// One activity is shared by all four indicators. It is created along with the first
        /// indicator and terminated once all four indicator slots are empty again.
        /// </summary>
        PActivity   _waitingOnNetworkActivity;
        WaitingOnNetworkIndicator[] _waitingOnNetworkIndicators;

        /// <summary>
        /// These are static, so every zone node shares them. Each ScreenDimensionsUpdated call
        /// reloads them from the store for the current resolution folder and assigns them to that
        /// node's button.
        /// </summary>
        static ZZBitmap _flowerImage;
        static ZZBitmap _flowerFocusedImage;

		/// <summary>
		/// The arrays must exist before LoadZoneUI, because ScreenDimensionsUpdated inside it walks
		/// _clipNodes. At that point every slot is still null, so no thumb is repositioned yet.
		/// </summary>
		public ZoomSpaceNode(ValsaVioControl clientControl, int zoneNum)
		{
			this._clientControl = clientControl;
            _clipNodes = new PClip[5];
            _thumbCanvases = new Canvas[5];
            _waitingOnNetworkIndicators = new WaitingOnNetworkIndicator[5];

            LoadZoneUI(zoneNum);

            // Clicks on the node or on its clips arrive here. The button is not pickable, so a
            // click on it is picked as this node.
            MouseDown += new PInputEventHandler(ZoomSpaceNode_MouseDown);
		}

        internal ZoomSpaceView ZoomSpaceView
        { 
            get { return _zoomSpaceView; }
            set { _zoomSpaceView = value; }
        }

        /// <summary>
        /// The order matters. The decoration node and the button must exist before
        /// ScreenDimensionsUpdated runs, because it clears and rebuilds the decorations, loads the
        /// button bitmaps, sizes and places this node, and centres the button.
        /// </summary>
        public void LoadZoneUI(int zoneNum)
        {
            _decorationNode = new PNode();
            AddChild(_decorationNode);

            // These first bars and borders are discarded at once by RemoveAllChildren in
            // ScreenDimensionsUpdated and built again there.
            ClientUtil.AddThumbGridBars(_decorationNode, 0, 0f, 0f, clientControl);
            ClientUtil.AddThumbGridBorders(_decorationNode, 0, 0f, 0f, clientControl);

            _flower = new ZoomSpaceButton(zoneNum);
            _flower.Pickable = false; // It will pick through to the Zone when clicked.
            ScreenDimensionsUpdated(zoneNum);
            AddChild(_flower);
            
            // Bounds start as the union of the decoration node and the button; AddThumbCanvas
            // widens them again as clips arrive.
            bounds = UnionOfChildrenBounds;
            BoundsContainsChildren = true;
        }

        /// <summary>
        /// Rebuilds everything that depends on screen size: the decorations, the button bitmaps,
        /// the positions of existing clips, this node's size and offset, and the button position.
        /// zoneNum picks this node's cell in the zone grid.
        /// </summary>
        internal void ScreenDimensionsUpdated(int zoneNum)
        {
            _decorationNode.RemoveAllChildren();
            ClientUtil.AddThumbGridBars(_decorationNode, 0, 0f, 0f, clientControl);
            ClientUtil.AddThumbGridBorders(_decorationNode, 0, 0f, 0f, clientControl);

            _flowerImage        = ValsaVioControl.Store.BitmapItem("/" + clientControl.StoreUIZoomSpaceRes + "/ZS-Control");
            _flowerFocusedImage = ValsaVioControl.Store.BitmapItem("/" + clientControl.StoreUIZoomSpaceRes + "/ZS-Control-Focused");
            _flower.EnabledBitmap = _flowerImage;
            _flower.EnabledFocusedBitmap    = _flowerFocusedImage;

            // Only quartiles that already hold a clip are repositioned, using the current thumb
            // size.
            for (int i = 1; i <= 4; i++)
            {
                if (_clipNodes[i] != null)
                    PositionThumbView(_clipNodes[i], i);
            }

            // Set the bounds of ourself
            float w = 0;
            float h = 0;

            // The width is two thumbs plus the gap plus 4 pixels of margin: one pixel at each
            // outer edge and two between the thumbs. For example, thumb width 100 and HGap 6 give
            // w = 210; quartile 2 then starts at 3+100+6 = 109 and ends at 209, leaving the last
            // pixel free. On 240x320, 32 is added to the height, and on 320x240 it is added to the
            // width. This is the same 32 that PositionThumbView inserts before the lower or right
            // thumbs. Any other resolution leaves w and h at zero.
            switch (clientControl.ScreenResolution)
            {
                case ValsaVioControl.ScreenResolutions.SR240x240:
                    w = 2 * clientControl.ThumbCanvasWidth  + 4 + clientControl.ZoomSpaceHGap;
                    h = 2 * clientControl.ThumbCanvasHeight + 4 + clientControl.ZoomSpaceVGap;
                    break;
                case ValsaVioControl.ScreenResolutions.SR240x320:
                    w = 2 * clientControl.ThumbCanvasWidth  + 4 + clientControl.ZoomSpaceHGap;
                    h = 2 * clientControl.ThumbCanvasHeight + 4 + 32 + clientControl.ZoomSpaceVGap;
                    break;
                case ValsaVioControl.ScreenResolutions.SR320x240:
                    w = 2 * clientControl.ThumbCanvasWidth  + 4 + clientControl.ZoomSpaceHGap + 32;
                    h = 2 * clientControl.ThumbCanvasHeight + 4 + clientControl.ZoomSpaceVGap;
                    break;
            }

            // Re-set the offset
            int col = (zoneNum - 1) % clientControl.ZoomSpaceZoneCols;
            int row = (zoneNum - 1) / clientControl.ZoomSpaceZoneCols;
            float xOffset = clientControl.ZoomSpaceHOffset + (col * (w + clientControl.ZoomspaceCenterHGap));
            float yOffset = clientControl.ZoomSpaceVOffset + (row * (h + clientControl.ZoomspaceCenterVGap));

            SetBounds(0, 0, w, h);
            SetOffset(xOffset, yOffset);

            // Centres the button within the w by h area computed above.
            _flower.X = w/2 - _flower.width/2;
            _flower.Y = h/2 - _flower.height/2;
        }

        /// <summary>
        /// Installs a tile's thumbnail in one quartile. The canvas is scaled to fit, wrapped in a
        /// PClip exactly one thumb in size so it is clipped to its cell, and positioned. The clip
        /// is then moved to the back so that decorations, the button and indicators paint over it.
        /// The REQUIRE constraint insists the tile already has a canvas. Calling this again for a
        /// filled quartile overwrites that quartile's array slots.
        /// </summary>
        public void AddThumbCanvas(Tile tile, int zoneNum, int quartile)
        {
            Canvas thumbCanvas = tile.thumbCanvas;
            ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(thumbCanvas != null, "tile must have a thumbCanvas in order to add a Tile.");

            float width  = clientControl.ThumbCanvasWidth;
            float height = clientControl.ThumbCanvasHeight;

            _thumbCanvases[quartile] = thumbCanvas;
            thumbCanvas.ScaleCanvasToFit();

            PClip clipNode = new PClip();
            clipNode.Bounds = new RectangleF(0, 0, width, height);

            PointF bottomLeft = PositionThumbView(clipNode, quartile);
            clipNode.AddChild(thumbCanvas);
            AddChild(clipNode);
            clipNode.MoveToBack();
            _clipNodes[quartile] = clipNode;
            // Widens the node's bounds to include the new clip.
            Bounds = UnionOfChildrenBounds;
        }

        /// <summary>
        /// Places a node in the given quartile's cell (1 top left, 2 top right, 3 bottom left, 4
        /// bottom right) and returns that cell's top-left corner. Cells sit one pixel in from the
        /// edge and two pixels plus the gap apart. The extra 32 pixels go between the columns on
        /// 320x240 and between the rows on 240x320. A quartile outside 1 to 4 lands at 0,0.
        /// </summary>
        PointF PositionThumbView(PNode node, int quartile)
        {
            float x = 0;
            float y = 0;

            float width  = clientControl.ThumbCanvasWidth;
            float height = clientControl.ThumbCanvasHeight;

            switch (quartile)
            {
                case 1:
                    x = 1;
                    y = 1;
                    break;
                case 2:
                    x = 3 + width + clientControl.ZoomSpaceHGap;
                    y = 1;
                    if (clientControl.ScreenResolution == ValsaVioControl.ScreenResolutions.SR320x240)
                        x += 32;
                    break;
                case 3:
                    x = 1;
                    y = 1 + height + 2 + clientControl.ZoomSpaceVGap;
                    if (clientControl.ScreenResolution == ValsaVioControl.ScreenResolutions.SR240x320)
                        y += 32;
                    break;
                case 4:
                    x = 3 + width + clientControl.ZoomSpaceHGap;
                    y = 1 + height + 2 + clientControl.ZoomSpaceVGap;
                    if (clientControl.ScreenResolution == ValsaVioControl.ScreenResolutions.SR240x320) y += 32;
                    else if (clientControl.ScreenResolution == ValsaVioControl.ScreenResolutions.SR320x240) x += 32;
                    break;
            }

            ClientUtil.SetMatrixToBounds(node, x, y, width, height);
            return new PointF(x, y);
        }

        /// <summary>
        /// Finds the quartile holding this tile's canvas by reference and clears both of its slots;
        /// only the first match is cleared. It then removes the canvas's parent, the PClip created
        /// by AddThumbCanvas, from this node.
        /// </summary>
        public void RemoveThumbCanvas(Tile tile)
        {
            Canvas thumbCanvas = tile.thumbCanvas;
            for (int i = 1; i <= 4; i++)
            {
                if (_thumbCanvases[i] == thumbCanvas)
                {
                    _thumbCanvases[i] = null;
                    _clipNodes[i] = null;
                    break;
                }
            }

            RemoveChild(tile.thumbCanvas.Parent);
        }

        /// <summary>
        /// Returns null for an empty quartile; the loops in ZoomSpaceView skip nulls.
        /// </summary>
        internal Canvas GetThumbCanvas(int quartile)
        { return _thumbCanvases[quartile]; }

        internal Button ZoneControl
        { get { return _flower; } }

        // ===


        internal void SetWaitingOnNetwork(int quartile, bool waiting)
        {
            // Turning the indicator on only takes effect if the quartile's tile still reports
            // WaitingOnNetwork, and it reads the canvas and clip in that quartile. The indicator
            // is sized to the clip's full bounds. Turning it off removes only this quartile's
            // indicator, and the shared activity stops only when no quartile has one left, so the
            // others keep flashing.
            if (waiting)
            {
                if (_thumbCanvases[quartile].tile.WaitingOnNetwork)
                {
                    if (_waitingOnNetworkIndicators[quartile] == null)
                    {
                        _waitingOnNetworkIndicators[quartile] = new WaitingOnNetworkIndicator();
                        _waitingOnNetworkIndicators[quartile].Bounds = _clipNodes[quartile].FullBounds;
                        AddChild(_waitingOnNetworkIndicators[quartile]);
                    }

                    if (_waitingOnNetworkActivity == null)
                    {
                        // A duration of -1 makes the activity run until it is terminated. It steps
                        // every 500 ms starting from the current time, and each step toggles all
                        // indicators.
                        _waitingOnNetworkActivity = new PActivity(-1, 500, PUtil.CurrentTimeMillis);
                        _waitingOnNetworkActivity.ActivityStepped = new ActivitySteppedDelegate(WaitingOnNetworkFlashStep);
                        Root.AddActivity(_waitingOnNetworkActivity);
                    }
                }
            }
            else
            {
                if (_waitingOnNetworkIndicators[quartile] != null)
                {
                    _waitingOnNetworkIndicators[quartile].RemoveFromParent();
                    _waitingOnNetworkIndicators[quartile] = null;
                }

                if (_waitingOnNetworkActivity != null &&
                    _waitingOnNetworkIndicators[1] == null &&
                    _waitingOnNetworkIndicators[2] == null &&
                    _waitingOnNetworkIndicators[3] == null &&
                    _waitingOnNetworkIndicators[4] == null)
                {
                    _waitingOnNetworkActivity.Terminate();
                    _waitingOnNetworkActivity = null;
                }
            }
        }

        /// <summary>
        /// Flips every indicator that is present at the same moment, so they all flash in step.
        /// </summary>
        void WaitingOnNetworkFlashStep(PActivity activity)
        {
            for (int i = 1; i <= 4; i++)
            {
                WaitingOnNetworkIndicator wi = _waitingOnNetworkIndicators[i];
                if (wi != null)
                {
                    wi.Hilite = !wi.Hilite;
                }
            }
        }

        internal ZoneNode ZoneNode
        { get { return _zoneNode; } set { _zoneNode = value; } }

        //==============================================================

        void ZoomSpaceNode_MouseDown(object sender, PInputEventArgs e)
        {
            // During a view transition the click is queued on the control and replayed later with
            // the same sender and arguments, rather than dropped.
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new PInputEventHandler(ZoomSpaceNode_MouseDown), sender, e);
                return;
            }
            // Clicks are ignored unless the zoom space is the active view, for example while a
            // ZoneView is on top.
            if (!(clientControl.ActiveView is ZoomSpaceView)) return;

            // -1 marks that no zone was found. The button and indicators are not pickable, so the
            // picked node is either a ZoomSpaceNode or a clip. A clip's first child is its
            // thumbnail canvas, whose tile names the zone.
            int zoneNum = -1;
            if (e.PickedNode is ZoomSpaceNode)
            {
                ZoomSpaceNode zsn = e.PickedNode as ZoomSpaceNode;
                zoneNum = zsn.ZoneNode.ZoneNum;
            }
            else if (e.PickedNode is PClip)
            {
                Canvas canvas = e.PickedNode.ChildrenReference[0] as Canvas;
                if (canvas != null && canvas.tile != null)
                    zoneNum = canvas.tile.ZoneNode.ZoneNum;
            }
            if (zoneNum != -1)
                ActivateZone(new ClientEventArgs(zoneNum));
        }

        internal void ActivateZone(ClientEventArgs args)
        {
            // The zone number travels in args.sender as a boxed int, and is re-wrapped in fresh
            // args if the call has to be queued.
            int zoneNum = (int)args.sender;

            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(ActivateZone), new ClientEventArgs(zoneNum));
                return;
            }
            // Outside the zoom-space view nothing happens. Otherwise the zone is focused and a
            // ZoneView is pushed that holds a reference back to this view. Keyboard activation
            // from ZoomSpaceView.KeyDown takes the same path.
            if (!(clientControl.ActiveView is ZoomSpaceView)) return;

            ZoomSpaceView.SetZoneNum(zoneNum);
            clientControl.PushView(new ZoneView(clientControl, ZoomSpaceView));
        }

		//==============================================================

        internal class WaitingOnNetworkIndicator : PNode
        {
            System.Drawing.Pen pen1;
            System.Drawing.Pen pen2;
            System.Drawing.Pen pen;

            /// <summary>
            /// With no brush only the outline is painted, so the thumbnail stays visible. The
            /// indicator is not pickable, so clicks fall through to the clip beneath it.
            /// </summary>
            internal WaitingOnNetworkIndicator()
            {
                Brush = null;
                pen1 = new System.Drawing.Pen(Constants.NETWORK_WAIT_COLOR1);
                pen2 = new System.Drawing.Pen(Constants.NETWORK_WAIT_COLOR2);

                pen = pen1;

                Pickable         = false;
                ChildrenPickable = false;
            }

            /// <summary>
            /// Reads true while the second colour is in use. Setting it swaps the pens and requests
            /// a repaint, which is how each flash step alternates the colours.
            /// </summary>
            internal bool Hilite
            {
                get { return pen == pen1 ? false : true; }
                set { pen = value ? pen2 : pen1; InvalidatePaint(); }
            }

            /// <summary>
            /// Two nested rectangles, one pixel apart, make a two-pixel frame just inside the
            /// indicator's bounds, which match the clip.
            /// </summary>
            protected override void Paint(PPaintContext paintContext)
            {
                RectangleF r = Bounds;
                paintContext.Graphics.DrawRectangle(pen, r.X+1, r.Y+1, r.Width-2, r.Height-2);
                paintContext.Graphics.DrawRectangle(pen, r.X  , r.Y  , r.Width  , r.Height  );
            }
        }

        internal class ZoomSpaceButton : KeyButton
        {
            Text _label;
            Text _shadow;

            /// <summary>
            /// The bitmaps are null here and are assigned later by ScreenDimensionsUpdated. Zones 1
            /// to 4 are labelled 1, 3, 7 and 9, the digits that KeyDown maps to those zones in the
            /// 2x2 layout. The shadow is added first so it paints beneath the label.
            /// </summary>
            internal ZoomSpaceButton(int zoneNum)
                : base(null, null, null)
            {
                string zoneNumLabel = "";
                switch (zoneNum)
                {
                    case 1: zoneNumLabel = "1"; break;
                    case 2: zoneNumLabel = "3"; break;
                    case 3: zoneNumLabel = "7"; break;
                    case 4: zoneNumLabel = "9"; break;
                }

                _shadow = new Text(zoneNumLabel);
                _shadow.font = new FontWrapper("Segoe Condensed", DeviceConstants.ZOOMSPACE_LABEL_SIZE, System.Drawing.FontStyle.Bold);
                _shadow.textColor = DEFAULT_LABEL_TEXT_SHADOW_COLOR;
                _shadow.Pickable = false;
                AddChild(_shadow);

                _label = new Text(zoneNumLabel);
                _label.font = new FontWrapper("Segoe Condensed", DeviceConstants.ZOOMSPACE_LABEL_SIZE, System.Drawing.FontStyle.Bold);
                _label.textColor = DEFAULT_LABEL_TEXT_COLOR;
                _label.Pickable = false;
                AddChild(_label);

                ChildrenPickable = false;
            }

            /// <summary>
            /// Whenever the button's bounds are updated, the label is placed at the device offsets
            /// from X and Y and the shadow one pixel down and right of it, so both follow the
            /// button when it moves.
            /// </summary>
            protected override void InternalUpdateBounds(float x, float y, float width, float height)
            {
                base.InternalUpdateBounds(x, y, width, height);
                _label.x = (X + DeviceConstants.ZOOMSPACE_LABEL_XOFFSET);
                _label.y = (Y + DeviceConstants.ZOOMSPACE_LABEL_YOFFSET);
                _shadow.x = _label.x + 1;
                _shadow.y = _label.y + 1;
            }

            /// <summary>
            /// The button itself, rather than its text children, is the pick target.
            /// </summary>
            protected override bool PickAfterChildren(GARREREN.LORRILIO.PocketPiccolo.Util.PPickPath pickPath) { return true; }

            /// <summary>
            /// Focus darkens the label and hides the shadow; losing focus restores the white text
            /// and the shadow. SetZoneNum calls both through ZoneControl.
            /// </summary>
            public override void OnFocusGained()
            {
                base.OnFocusGained();
                _label.textColor = DEFAULT_LABEL_TEXT_FOCUSED_COLOR;
                _shadow.visible = false;
            }
            public override void OnFocusLost()
            {
                base.OnFocusLost();
                _label.textColor = DEFAULT_LABEL_TEXT_COLOR;
                _shadow.visible = true;
            }
        }
    }

    //==============================================================

    internal class ZoomSpaceView : View
    {
        /// <summary>
        /// SetZoneNum treats 0 as the zero menu having focus, while the constructor's -1 means
        /// neither the menu nor any zone button has it.
        /// </summary>
        internal int activeZoneNum; // zero means no Zone is active
        /// <summary>
        /// Set by SetZoneNum when zone 1 or 3 (Left) or zone 2 or 4 (Right) is focused. GoUp reads
        /// it to choose between zone 3 and zone 4 when leaving the zero menu.
        /// </summary>
        internal PreferredSides preferredSide = PreferredSides.Left;
        internal enum PreferredSides { Left, Right }

        /// <summary>
        /// Starts with nothing focused. The layer and zone nodes 1 to NumZones get a back-reference
        /// to this view; ActivateZone reads it.
        /// </summary>
        internal ZoomSpaceView(ValsaVioControl clientControl) : base(clientControl)
        {
            this.activeZoneNum = -1;
            
            // Let the ZoomSpaceNodes know which ZoomSpaceView they belong to
            // (Some things need this info, but don't have via the parent chain
            clientControl.ZoomSpaceLayer.ZoomSpaceView = this;
            for (int zoneNum = 1; zoneNum <= clientControl.NumZones; zoneNum++)
                clientControl.GetZoomSpaceNode(zoneNum).ZoomSpaceView = this;
        }

        internal void CacheRepresentation()
        {
            // Queues at most one caching task, named cache_zsl, and only while the layer has no
            // cached representation. The priority 100 and scale 1.0 go to the task's base class.
            if (!clientControl.ZoomSpaceLayer.RepresentationCached && !UIWorkQueue.Instance.Contains("cache_zsl"))
                UIWorkQueue.Instance.AddTask(new CacheZSLTask(this, 100, clientControl.ZoomSpaceLayer, 1.0f, "cache_zsl"));
        }
        /// <summary>
        /// Static, so it can run with only the control at hand.
        /// </summary>
        internal static void ClearRepresentation(ValsaVioControl clientControl)
        {
            // Some kind of synchronization issues in the CF ...
            // A GotFocus can sneak in amid the Clear()
            UIWorkQueue.Instance.RemoveTaskIfExists("cache_zsl");
            clientControl.ZoomSpaceLayer.ClearCachedRepresentation();
        }

        /// <summary>
        /// Gives the camera a solid background brush if it has none; an existing brush is kept.
        /// </summary>
        internal override void Go(View prevView)
        {
            base.Go(prevView);
            if (clientControl.Camera.Brush == null)
                clientControl.Camera.Brush = new System.Drawing.SolidBrush(Constants.BGND_COLOR);
        }

        internal override void UpdateCamera()
        {
            // With a duration of 0 the camera jumps straight to the whole zoom-space layer instead
            // of animating.
            PActivity activity = clientControl.Camera.AnimateViewToCenterBounds(
                    clientControl.ZoomSpaceLayer.GlobalFullBounds, true, 0);
        }
        /// <summary>
        /// Coming back from a ZoneView shows the wait cursor, stops network-indicator updates and
        /// finishes any pending cache task. It then hides every zone's ZoneNode and the zone layer,
        /// shows the zoom-space layer and animates the camera for 350 ms. ReturnActivityFinished
        /// later hides the cursor and resumes the indicators. From any other view, the finish step
        /// runs at once with a null activity.
        /// </summary>
        internal override void Return(View prevView)
        {
            base.Return(prevView);
            if (clientControl.Camera.Brush == null)
                clientControl.Camera.Brush = new System.Drawing.SolidBrush(Constants.BGND_COLOR);

            if (prevView is ZoneView)
            {
                ClientUtil.ShowWaitCursor();
                clientControl.UpdateWaitingOnNetwork(false);
                UIWorkQueue.Instance.EnsureTaskIsCompleted("cache_zsl");

                // Counts zones as columns times rows, so 4 for a 2x2 grid and 9 for a 3x3 grid.
                int num = clientControl.ZoomSpaceZoneCols * clientControl.ZoomSpaceZoneRows;
                for (int i = 1; i <= num; i++)
                {
                    ZoomSpaceNode node = clientControl.GetZoomSpaceNode(i);
                    ClientUtil.SetVisibleAndPickable(node.ZoneNode, false);
                }
                ClientUtil.SetVisibleAndPickable(clientControl.ZoneLayer, false);
                ClientUtil.SetVisibleAndPickable(clientControl.ZoomSpaceLayer, true);

                RectangleF activeBounds = clientControl.ZoomSpaceLayer.GlobalFullBounds;
                PActivity activity = clientControl.Camera.AnimateViewToCenterBounds(activeBounds, true, 350);
                activity.ActivityFinished = new ActivityFinishedDelegate(ReturnActivityFinished);
                clientControl.Activities.Add(activity); // Adding it here will terminate any overlapping ZoomSpace-ZonespaceView cameraAnims
            }
            else
                ReturnActivityFinished(null);
        }
        internal override void ReturnActivityFinished(PActivity activity)
        {
            // A non-null activity means the animated path ran, so the activity is removed from the
            // control's list and indicator updates are turned back on. The wait cursor is hidden
            // on both paths.
            if (activity != null)
            {
                clientControl.Activities.Remove(activity); // It will also terminate() the animation.
                clientControl.UpdateWaitingOnNetwork(true);
            }
            ClientUtil.HideWaitCursor();
            base.ReturnActivityFinished(activity);
        }
        internal override void DeactivateCanvases()
        {
            // This method and the three after it walk every zone and quartile and forward one
            // lifecycle call to each thumbnail canvas present, skipping empty quartiles.
            int num = clientControl.ZoomSpaceZoneCols * clientControl.ZoomSpaceZoneRows;
            for (int zoneNum = 1; zoneNum <= num; zoneNum++)
            {
                ZoomSpaceNode node = clientControl.GetZoomSpaceNode(zoneNum);
                for (int quartile = 1; quartile <= 4; quartile++)
                {
                    Canvas canvas = node.GetThumbCanvas(quartile);
                    if (canvas != null)
                        canvas.OnDeactivate();
                }
            }
        }
        internal override void ActivateCanvases()
        {
            int num = clientControl.ZoomSpaceZoneCols * clientControl.ZoomSpaceZoneRows;
            for (int zoneNum = 1; zoneNum <= num; zoneNum++)
            {
                ZoomSpaceNode node = clientControl.GetZoomSpaceNode(zoneNum);
                for (int quartile = 1; quartile <= 4; quartile++)
                {
                    Canvas canvas = node.GetThumbCanvas(quartile);
                    if (canvas != null)
                        canvas.OnActivate();
                }
            }
        }
        internal override void UnloadCanvases()
        {
            int num = clientControl.ZoomSpaceZoneCols * clientControl.ZoomSpaceZoneRows;
            for (int zoneNum = 1; zoneNum <= num; zoneNum++)
            {
                ZoomSpaceNode node = clientControl.GetZoomSpaceNode(zoneNum);
                for (int quartile = 1; quartile <= 4; quartile++)
                {
                    Canvas canvas = node.GetThumbCanvas(quartile);
                    if (canvas != null)
                        canvas.Unload();
                }
            }
        }
        internal override void LoadCanvases()
        {
            int num = clientControl.ZoomSpaceZoneCols * clientControl.ZoomSpaceZoneRows;
            for (int zoneNum = 1; zoneNum <= num; zoneNum++)
            {
                ZoomSpaceNode node = clientControl.GetZoomSpaceNode(zoneNum);
                for (int quartile = 1; quartile <= 4; quartile++)
                {
                    Canvas canvas = node.GetThumbCanvas(quartile);
                    if (canvas != null)
                        canvas.Load();
                }
            }
        }

        //==============================================

        internal void SetZoneNum(int zoneNum)
        {
            // Does nothing if the zone is already active, so focus events are not repeated. Focus
            // then moves from the old number to the new one: 0 means the zero menu, a positive
            // number means that zone's button, and a negative number means nothing. For example,
            // going from 2 to 0, zone 2's button loses focus and the zero menu gains it.
            if (activeZoneNum != zoneNum)
            {
                switch (zoneNum)
                {
                    case  1:
                    case  3: preferredSide = PreferredSides.Left;  break;
                    case  2:
                    case  4: preferredSide = PreferredSides.Right; break;
                }
                int old = activeZoneNum;
                activeZoneNum = zoneNum;
                if      (old == 0) clientControl.ZeroMenu.OnFocusLost();
                else if (old  > 0) clientControl.GetZoomSpaceNode(old).ZoneControl.OnFocusLost();

                if      (activeZoneNum == 0) clientControl.ZeroMenu.OnFocusGained();
                else if (activeZoneNum  > 0) clientControl.GetZoomSpaceNode(activeZoneNum).ZoneControl.OnFocusGained();
            }
        }

        internal int CurrentZoneNum { get { return activeZoneNum;  } set { SetZoneNum(value); } }

        internal void GoLeft()
        {
            // Left and right do nothing while the zero menu or nothing is focused. At an edge zone
            // the control bounces, passing the cache task's name; otherwise focus moves one zone
            // sideways.
            if (activeZoneNum >= 1)
            {
                if (AtLeftEdgeZone)
                    clientControl.Bounce(ValsaVioControl.Direction.Left, "cache_zsl");
                else
                    SetZoneNum(activeZoneNum - 1);
            }
        }
        internal void GoRight()
        {
            if (activeZoneNum >= 1)
            {
                if (AtRightEdgeZone)
                    clientControl.Bounce(ValsaVioControl.Direction.Right, "cache_zsl");
                else
                    SetZoneNum(activeZoneNum + 1);
            }
        }
        internal void GoUp()
        {
            // From the zero menu, Up goes to zone 3 or 4 according to the preferred side. In the
            // top row it bounces. From any other zone it moves up one row by subtracting the
            // column count, so with two columns zone 4 goes to zone 2. With nothing focused,
            // nothing happens.
            if (activeZoneNum == 0)
            {
                if (preferredSide == PreferredSides.Left)
                    SetZoneNum(3);
                else
                    SetZoneNum(4);
            }
            else if (AtTopEdgeZone)
                clientControl.Bounce(ValsaVioControl.Direction.Up, "cache_zsl");
            else if (activeZoneNum >= 1)
                SetZoneNum(activeZoneNum - clientControl.ZoomSpaceZoneCols);
        }
        internal void GoDown()
        {
            // From the zero menu, Down bounces. Otherwise it moves down one row by adding the
            // column count, and from the bottom row it hands focus to the zero menu; in the 2x2
            // grid that happens from zone 3 or 4.
            if (activeZoneNum == 0)
                clientControl.Bounce(ValsaVioControl.Direction.Down, "cache_zsl");
            else if (!AtBottomEdgeZone)
                SetZoneNum(activeZoneNum + clientControl.ZoomSpaceZoneCols);
            else
                SetZoneNum(0);
        }

        /// <summary>
        /// The edge tests read the grid shape from the tile count: 16 tiles give a 2x2 zone grid
        /// and 36 give a 3x3 grid, both numbered row by row. For any other count every edge test is
        /// false, so navigation never bounces.
        /// </summary>
        internal bool AtLeftEdgeZone
        {
            get
            {
                switch(clientControl.NumTiles)
                {
                    case 16:
                        switch(activeZoneNum)
                        {
                            case 1:
                            case 3: return true;
                            default: return false;
                        }
                    case 36:
                        switch(activeZoneNum)
                        {
                            case 1:
                            case 4:
                            case 7: return true;
                            default: return false;
                        }
                    default: return false;
                }
            }
        }
        internal bool AtRightEdgeZone
        {
            get
            {
                switch(clientControl.NumTiles)
                {
                    case 16:
                        switch(activeZoneNum)
                        {
                            case 2:
                            case 4: return true;
                            default: return false;
                        }
                    case 36:
                        switch(activeZoneNum)
                        {
                            case 3:
                            case 6:
                            case 9: return true;
                            default: return false;
                        }
                    default: return false;
                }
            }
        }
        internal bool AtTopEdgeZone
        {
            get
            {
                switch(clientControl.NumTiles)
                {
                    case 16:
                        switch(activeZoneNum)
                        {
                            case 1:
                            case 2: return true;
                            default: return false;
                        }
                    case 36:
                        switch(activeZoneNum)
                        {
                            case 1:
                            case 2:
                            case 3: return true;
                            default: return false;
                        }
                    default: return false;
                }
            }
        }
        internal bool AtBottomEdgeZone
        {
            get
            {
                switch(clientControl.NumTiles)
                {
                    case 16:
                        switch(activeZoneNum)
                        {
                            case 3:
                            case 4: return true;
                            default: return false;
                        }
                        case 36:
                            switch(activeZoneNum)
                            {
                                case 7:
                                case 8:
                                case 9: return true;
                                default: return false;
                            }
                        default: return false;
                }
            }
        }

        internal override void KeyDown(Keys key)
        {
            // In the 2x2 layout, digits 1, 3, 7 and 9 pick the corner zones as on a phone keypad.
            // Numeric-pad keys follow PC numpad positions, with 7 at the top left, and NumPad 2,
            // 4, 6 and 8 move focus. In the 3x3 layout every digit activates a zone, so NumPad 2,
            // 4, 6 and 8 activate zones 8, 4, 6 and 2 instead of moving. The switch below runs in
            // both layouts.
            if (clientControl.NumTiles == 16)
            {
                switch (key)
                {
                    // ZoomSpaceView is 2x2

                    case Keys.D1: case Keys.NumPad7: clientControl.GetZoomSpaceNode(1).ActivateZone(new ClientEventArgs(1)); break;
                    case Keys.D3: case Keys.NumPad9: clientControl.GetZoomSpaceNode(2).ActivateZone(new ClientEventArgs(2)); break;
                    case Keys.D7: case Keys.NumPad1: clientControl.GetZoomSpaceNode(3).ActivateZone(new ClientEventArgs(3)); break;
                    case Keys.D9: case Keys.NumPad3: clientControl.GetZoomSpaceNode(4).ActivateZone(new ClientEventArgs(4)); break;

                    case Keys.NumPad2: this.GoDown();   break;
                    case Keys.NumPad4: this.GoLeft();   break;
                    case Keys.NumPad6: this.GoRight();  break;
                    case Keys.NumPad8: this.GoUp();     break;
                }
            }
            else if (clientControl.NumTiles == 36)
            {
                switch (key)
                {
                    // ZoomSpaceView is 3x3

                    case Keys.D1: case Keys.NumPad7: clientControl.GetZoomSpaceNode(1).ActivateZone(new ClientEventArgs(1)); break;
                    case Keys.D2: case Keys.NumPad8: clientControl.GetZoomSpaceNode(2).ActivateZone(new ClientEventArgs(2)); break;
                    case Keys.D3: case Keys.NumPad9: clientControl.GetZoomSpaceNode(3).ActivateZone(new ClientEventArgs(3)); break;
                    case Keys.D4: case Keys.NumPad4: clientControl.GetZoomSpaceNode(4).ActivateZone(new ClientEventArgs(4)); break;
                    case Keys.D5: case Keys.NumPad5: clientControl.GetZoomSpaceNode(5).ActivateZone(new ClientEventArgs(5)); break;
                    case Keys.D6: case Keys.NumPad6: clientControl.GetZoomSpaceNode(6).ActivateZone(new ClientEventArgs(6)); break;
                    case Keys.D7: case Keys.NumPad1: clientControl.GetZoomSpaceNode(7).ActivateZone(new ClientEventArgs(7)); break;
                    case Keys.D8: case Keys.NumPad2: clientControl.GetZoomSpaceNode(8).ActivateZone(new ClientEventArgs(8)); break;
                    case Keys.D9: case Keys.NumPad3: clientControl.GetZoomSpaceNode(9).ActivateZone(new ClientEventArgs(9)); break;
                }
            }

            switch (key)
            {
                case Keys.Left:    GoLeft();  break;
                case Keys.Right:   GoRight(); break;
                case Keys.Up:      GoUp();    break;
                case Keys.Down:    GoDown();  break;
                // 0 opens the zero menu. Enter opens the menu when it has focus, and otherwise
                // activates the focused zone.
                case Keys.NumPad0: case Keys.D0: clientControl.zeroMenu_onClick(new ClientEventArgs(this)); break;
                case Keys.Enter:
                    if (activeZoneNum == 0) clientControl.zeroMenu_onClick(new ClientEventArgs(this));
                    else clientControl.GetZoomSpaceNode(activeZoneNum).ActivateZone(new ClientEventArgs(activeZoneNum));
                    break;
            }
        }

        /// <summary>
        /// Caches the zoom-space layer with focus cleared. SetZoneNum(-1) takes focus away from the
        /// current zone button or the zero menu, the base task renders, and the previous focus is
        /// then restored, so the cached image shows no focused label.
        /// </summary>
        internal class CacheZSLTask : ClientUtil.CacheRepresentationTask
        {
            ZoomSpaceView _zsv;

            internal CacheZSLTask(ZoomSpaceView zsv, int priority, PNode node, float scale, string name)
                : base(priority, node, scale, name)
            { _zsv = zsv; }

            public override void DoTask()
            {
                int prev = _zsv.activeZoneNum;
                _zsv.SetZoneNum(-1);
                base.DoTask();
                _zsv.SetZoneNum(prev);
            }
        }

    }
}
