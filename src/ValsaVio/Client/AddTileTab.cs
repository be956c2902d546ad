/*
 * Builds the add-tile tab: a search row with a "Search" label, an editable box and a Go button; a
 * clipped, scrolling gallery of tiles; and a lower canvas at the bottom. A non-empty search goes
 * to the gallery. The upper canvas then shows a "Search Results:" header with a Clear button, and
 * either the results pushed below the header or a "No Tiles Found." message in place of the clip
 * node. The Move methods walk focus by control id strings, and each layout change ends in
 * onGalleryResize, which sizes the gallery and clip and picks the scrollbars.
 */
using System.Collections;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

using ValsaVio.Client.WrappedTypes;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    class AddTileTab : TabItem
    {
        /// <summary>
        /// The search row, returned by getSearchCanvas.
        /// </summary>
        private Canvas _searchCanvas;

        //add "drawables"
        private Button _go_button;

        private SearchBox _search_box;

        /// <summary>
        /// Header attached to the upper canvas only while a search is shown; its null parent tells
        /// the focus code that no search is active.
        /// </summary>
        private Group _clear_results;
        private Button _clear_button;

        /// <summary>
        /// Shown in place of the clip node when a search finds nothing; while it is attached, focus
        /// is kept out of the gallery.
        /// </summary>
        private Group _no_tiles_text;

        /// <summary>
        /// Height of the search row; the upper canvas starts this far below _y and is this much
        /// shorter.
        /// </summary>
        private const int SEARCH_CANVAS_HEIGHT = 29;
        private const int SEARCH_BOX_WIDTH = 135;
        private const int SEARCH_BOX_HEIGHT = 22;

        private const string UI_BASE = "/UI/Common/";

        private const string ADD_TILE_CANVAS_NAME = "addtile-tab";
        private const string SEARCH_CANVAS_NAME = "-search-canvas";

        /// <summary>
        /// TOP_MARGIN is the clip node's resting offset; SPACING separates the results header from
        /// the no-tiles message.
        /// </summary>
        private readonly int TOP_MARGIN = 10;
        private readonly int SPACING = 10;

        public AddTileTab(int y,
            int availHeight,
            ValsaVioControl clientControl,
            ZeroMenuNode node,
            Drawable closeButton,
            TabControl tabControl)
            : base(y, clientControl.Width, clientControl.Height, availHeight, clientControl, node, closeButton, tabControl)
        {
            // This tab allows item send, unlike the base default.
            _allowItemSend = true;
            buildDrawable();
        }

        internal override Canvas getSearchCanvas()
        {
            return _searchCanvas;
        }

        /// <summary>
        /// Replaces the base TileListCanvas with a GalleryCanvas that also receives the lower
        /// canvas, so _lowerCanvas must exist before the scrolling canvas is built.
        /// </summary>
        internal override Canvas getScrollingCanvas(string name, int width, int height)
        {
            return new GalleryCanvas(name, width, height,
                clientControl, _lowerCanvas);
        }

        /// <summary>
        /// The order matters. The lower canvas comes first because InitUpperCanvas subtracts its
        /// height and the gallery receives it. The search row follows the upper canvas because the
        /// Go button takes the gallery. onGalleryResize then sizes everything once.
        /// </summary>
        public void buildDrawable()
        {
            _lowerCanvas = new Canvas(null, ADD_TILE_CANVAS_NAME + LOWER_CANVAS_NAME, CanvasType._internal);
            _lowerCanvas.background = new Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);
            _lowerCanvas.SetBounds(0, 0, _width, LOWER_CANVAS_HEIGHT);
            _lowerCanvas.SetOffset(0, _height - LOWER_CANVAS_HEIGHT);

            InitUpperCanvas(ADD_TILE_CANVAS_NAME + UPPER_CANVAS_NAME);

            InitSearchCanvas();

            InitClearResults(_width);

            onGalleryResize(null);

            _node.DrawRoundedCorners(_upperCanvas);
        }

        /// <summary>
        /// With the clip node attached, the gallery is sized to its content height and the clip to
        /// getClipY for the room below the clip offset. The down arrow shows when offset + content
        /// height − panned amount exceeds the upper canvas's height. For example, offset 10,
        /// content 500 and panned 0 against a 311-high canvas give 510 &gt; 311. The up arrow shows
        /// whenever the gallery is panned. With the clip node detached, content height counts as 0.
        /// </summary>
        public void onGalleryResize(ClientEventArgs args)
        {
            GalleryCanvas c = _scrollingCanvas as GalleryCanvas;
            float c_height = 0;
            if (_clipNode.Parent != null)
            {
                c_height = c.getContentHeight();
                _scrollingCanvas.setBounds(0, 0, _width, c_height);

                float canvasMaxY = _upperCanvas.height - _clipNode.OffsetY;
                float clipHeight = c.getClipY(canvasMaxY);
                _clipNode.SetBounds(0, 0, _upperCanvas.width + 1, clipHeight);
            }

            float upper_canvas_height = _upperCanvas.Height;
            float canvasPanned = c.canvasPanned();
            float canvasMaxY1 = c_height - canvasPanned;
            float canvasMaxY2 = _clipNode.OffsetY + canvasMaxY1;

            _scrollDown = (canvasMaxY2 > upper_canvas_height) ? true : false;
            _scrollUp = (canvasPanned != 0) ? true : false;
            AddScrollbars();
        }

        /// <summary>
        /// Replaces the base version: the name arrives with its suffix already added, and no rails
        /// are drawn. With availHeight 400 and the 60-high lower canvas, _availHeight becomes 340,
        /// the upper canvas is 311 high starting at _y + 29, and the scrolling area is built 286
        /// high (340 − 29 − 25).
        /// </summary>
        protected override void InitUpperCanvas(string name)
        {
            _upperCanvas = new Canvas(null, name, CanvasType._internal);

            _availHeight -= (int)_lowerCanvas.Height;

            _upperCanvas.SetBounds(0, 0, _width, _availHeight - SEARCH_CANVAS_HEIGHT);
            _upperCanvas.SetOffset(0, _y + SEARCH_CANVAS_HEIGHT);

            addScrollingCanvas(ADD_TILE_CANVAS_NAME + SCROLLING_CANVAS_NAME, _availHeight - SEARCH_CANVAS_HEIGHT - 25);


            // The gallery starts TOP_MARGIN below the upper canvas's top; OnSearch and
            // OnClearButton move it from here.
            _clipNode.SetOffset(0, TOP_MARGIN);

            GalleryCanvas c = _scrollingCanvas as GalleryCanvas;

            c.zeroMenuNode = _node;
            c.tabItem = this;
            // The gallery raises this event when its content changes, which re-runs the layout
            // here.
            c.onGalleryResize += new ClientEventHandler(onGalleryResize);
        }

        protected void InitSearchCanvas()
        {
            _searchCanvas = new Canvas(null, SEARCH_CANVAS_NAME, CanvasType._internal);

            _searchCanvas.background = new Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);

            Group g = new Group();
            Hashtable attributeMap = new Hashtable();
            g.SetOffset(0, 3);
            attributeMap.Add("padding-horizontal", "5");
            g.setLayout(Layout.horizontal, attributeMap);

            Text t = new Text("Search");
            t.textColor = new Color(255, 255, 255);
            t.font = new Font("Segoe Condensed", 11, System.Drawing.FontStyle.Regular);
            g.appendChild(t);

            _go_button = new GoButton(_node, (GalleryCanvas)_scrollingCanvas);
            _go_button.onClick += new ClientEventHandler(OnGoButton);

            int padding = 10;
            int margin = 3;
            _search_box = new SearchBox(this);
            _search_box.editable = true;
            // The box takes the width left after the label, the Go button, 10 padding and 3
            // margin. For example, width 240 with a 50-wide label and a 30-wide button gives 147.
            float tmp_width = _width - (t.width + _go_button.width + padding + margin);
            _search_box.setBounds(0, 0, tmp_width, SEARCH_BOX_HEIGHT);
            _search_box.clientControl = clientControl; //needed for editable text
            g.appendChild(_search_box);

            g.appendChild(_go_button);

            _searchCanvas.appendChild(g);
            _searchCanvas.SetBounds(0, 0, _width, SEARCH_CANVAS_HEIGHT);
            // The row sits at _y, directly above the upper canvas, which starts at _y + 29.
            _searchCanvas.SetOffset(0, _y);

            // Left or up from the search box goes to the element with id "close-button", the same
            // id MoveDown starts from.
            _search_box.leftFocusId = "close-button";
            _search_box.upFocusId = "close-button";
        }

        /// <summary>
        /// The header is 20 high at (5, 10), and the no-tiles message sits below it at 10 + 20 + 10
        /// = 40. Neither is attached here; OnSearch adds them.
        /// </summary>
        protected void InitClearResults(int width)
        {
            int margin = 5;

            Hashtable attributeMap = new Hashtable();
            attributeMap.Add("vertical-align", "middle");
            attributeMap.Add("padding-horizontal", "5");

            _clear_results = new Group();
            _clear_results.Height = 20;
            _clear_results.SetOffset(margin, TOP_MARGIN);
            _clear_results.setLayout(Layout.horizontal, attributeMap);

            Text text_drawable = new Text();
            text_drawable.text = "Search Results:";
            text_drawable.font = new Font("Segoe Condensed", 12, System.Drawing.FontStyle.Regular);
            _clear_results.appendChild(text_drawable);

            _clear_button = new ClearButton();
            _clear_button.onClick += new ClientEventHandler(OnClearButton);
            _clear_results.appendChild(_clear_button);


            _no_tiles_text = new NoTilesGroup(width);
            _no_tiles_text.SetOffset(0, TOP_MARGIN + _clear_results.height + SPACING);
        }

        /// <summary>
        /// Left and right reach the gallery only when it has focus and the no-tiles message is
        /// absent. Between the row controls, left moves from Go to the box. Returning false leaves
        /// the key to the caller.
        /// </summary>
        internal override bool MoveLeft()
        {
            if (_node.Focus == _scrollingCanvas && _no_tiles_text.parent == null)
            {
                return ((GalleryCanvas)_scrollingCanvas).MoveLeft();
            }
            else if (_node.Focus == _go_button)
            {
                _node.Focus = _search_box;
                return true;
            }

            return false;
        }

        internal override bool MoveRight()
        {
            if (_node.Focus == _scrollingCanvas && _no_tiles_text.parent == null)
            {
                return ((GalleryCanvas)_scrollingCanvas).MoveRight();
            }
            else if (_node.Focus == _search_box)
            {
                _node.Focus = _go_button;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Focus moves down from close to the search box, then to Go. From Go it moves to Clear
        /// when the header is shown, otherwise to the gallery. From Clear it moves to the gallery
        /// only if results were found. Inside the gallery, down scrolls and refreshes the arrows.
        /// It returns true even when focus stays put. The cases match the ids set on these
        /// controls, so renaming an id breaks its step.
        /// </summary>
        internal override bool MoveDown()
        {
            switch (_node.Focus.id)
            {
                case "close-button":
                    _node.Focus = _search_box;
                    break;
                case "search-box":
                    _node.Focus = _go_button;
                    break;
                case "go-button":
                    _node.Focus = (_clear_results.parent == null) ? _scrollingCanvas : _clear_button;
                    break;
                case "clear-button":
                    if (_no_tiles_text.parent == null)
                        _node.Focus = _scrollingCanvas;
                    break;
                case "scrolling-canvas":
                    ((GalleryCanvas)_scrollingCanvas).MoveDown();
                    ScrollDown();
                    break;
            }
            return true;
        }

        /// <summary>
        /// ScrollDown and ScrollUp only refresh the layout and arrows through onGalleryResize.
        /// </summary>
        private void ScrollDown()
        {
            onGalleryResize(null);
        }

        private void ScrollUp()
        {
            onGalleryResize(null);
        }

        /// <summary>
        /// Mirror of MoveDown. In the gallery, when GalleryCanvas.MoveUp returns false, focus
        /// leaves to Clear, or to Go if no search is shown. There is no case for the close button,
        /// so up from it only returns true.
        /// </summary>
        internal override bool MoveUp()
        {
            switch (_node.Focus.id)
            {
                case "search-box":
                    _node.Focus = _closeButton;
                    break;
                case "go-button":
                    _node.Focus = _search_box;
                    break;
                case "clear-button":
                    _node.Focus = _go_button;
                    break;
                case "scrolling-canvas":
                    if (!((GalleryCanvas)_scrollingCanvas).MoveUp())
                        _node.Focus = (_clear_results.parent == null) ? _go_button : _clear_button;
                    ScrollUp();
                    break;
            }
            return true;
        }


        /// <summary>
        /// Empty text is ignored; any other text runs OnSearch.
        /// </summary>
        public void OnGoButton(ClientEventArgs args)
        {
            string text = _search_box.text;

            //if text == "", do nothing
            if (text.Length == 0)
                return;

            OnSearch(text);
        }



        /// <summary>
        /// Undoes OnSearch. It removes the header and restores the clip node if the no-tiles
        /// message had replaced it. It moves the clip back from the results offset of 30 to
        /// TOP_MARGIN, clears the gallery and refreshes the layout.
        /// </summary>
        public void OnClearButton(ClientEventArgs args)
        {
            _upperCanvas.removeChild(_clear_results);

            if (_no_tiles_text.parent != null)
            {
                _upperCanvas.removeChild(_no_tiles_text);
                _upperCanvas.AddChild(_clipNode);
            }

            _node.Focus = _scrollingCanvas;
            _clipNode.SetOffset(0, TOP_MARGIN);

            ((GalleryCanvas)_scrollingCanvas).OnClear();
            onGalleryResize(null);
        }



        /// <summary>
        /// Shows the header, then lets the gallery search. When the gallery reports nothing found,
        /// the clip node is swapped for the no-tiles message and focus goes to Clear. Otherwise the
        /// clip node is made present, the message is removed, and the results start below the
        /// header at 10 + 20 = 30, with focus in the gallery.
        /// </summary>
        public void OnSearch(string query)
        {
            _upperCanvas.appendChild(_clear_results);

            if (!((GalleryCanvas)_scrollingCanvas).OnSearch(query))
            {
                _upperCanvas.RemoveChild(_clipNode);
                _upperCanvas.appendChild(_no_tiles_text);
                _node.Focus = _clear_button;
            }
            else
            {
                if (_clipNode.Parent == null)
                    _upperCanvas.AddChild(_clipNode);
                if (_no_tiles_text.parent != null)
                    _upperCanvas.removeChild(_no_tiles_text);
                _clipNode.SetOffset(0, TOP_MARGIN + _clear_results.Height);
                _node.Focus = _scrollingCanvas;
            }

            onGalleryResize(null);
        }

        internal override void FinishLoadingUI()
        {

        }

        /// <summary>
        /// False marks this tab as not a tile list.
        /// </summary>
        internal override bool IsTileListTab
        {
            get { return false; }
        }

        internal override void SetInitialFocus()
        {
            _node.Focus = _scrollingCanvas;
        }

        /// <summary>
        /// While this tab has focus, the tab control stops taking focus; OnFocusLost gives it back.
        /// </summary>
        internal override void OnFocusGained()
        {
            _tabControl.focusable = false;
        }

        internal override void OnFocusLost()
        {
            _tabControl.focusable = true;
        }

        /// <summary>
        /// Both are left empty, so the base's scroll reset and scrollbar removal do nothing here;
        /// onGalleryResize manages the arrows instead.
        /// </summary>
        internal override void ResetScrollPosition()
        {
        }

        internal override void RemoveScrollbars()
        {
        }

        /// <summary>
        /// The ids set in these nested controls are the strings MoveDown and MoveUp switch on.
        /// </summary>
        class GoButton : Button
        {
            public GoButton(ZeroMenuNode node, GalleryCanvas canvas)
                : base(ButtonType.simple)
            {
                this.id = "go-button";
                this.EnabledFocusedBitmap = ValsaVioControl.Store.BitmapItem(UI_BASE + "go-button-focus");
                this.EnabledBitmap = ValsaVioControl.Store.BitmapItem(UI_BASE + "go-button-rest");
            }
        }

        class ClearButton : Button
        {
            public ClearButton()
                : base(ButtonType.simple)
            {
                this.id = "clear-button";
                this.EnabledFocusedBitmap = ValsaVioControl.Store.BitmapItem(UI_BASE + "clear-button-focus");
                this.EnabledBitmap = ValsaVioControl.Store.BitmapItem(UI_BASE + "clear-button-rest");
            }
        }

        /// <summary>
        /// Editable text whose arrow-key focus moves go to the tab's Move methods, so the search
        /// box follows the same navigation as the other controls.
        /// </summary>
        class SearchBox : Text
        {
            private AddTileTab _outer = null;

            public SearchBox(AddTileTab outer)
                : base()
            {
                this.id = "search-box";
                _outer = outer;
            }

            protected override void MoveFocusDown()
            {
                _outer.MoveDown();
            }

            protected override void MoveFocusUp()
            {
                _outer.MoveUp();
            }

            protected override void MoveFocusLeft()
            {
                _outer.MoveLeft();
            }
            protected override void MoveFocusRight()
            {
                _outer.MoveRight();
            }
        }

        /// <summary>
        /// Centered vertical message shown when a search finds nothing; t1 and t3 are single-space
        /// lines used as blank rows, and t1 is also given the full width.
        /// </summary>
        class NoTilesGroup : Group
        {
            public NoTilesGroup(float this_width)
            {
                this.id = "no-tiles-drawable";
                Hashtable attributeMap = new Hashtable();
                attributeMap.Add("horizontal-align", "center");

                setLayout(Layout.vertical, attributeMap);
                buildDrawable(this_width);
            }

            private void buildDrawable(float this_width)
            {
                Font f0 = new Font("Segoe Condensed", 10, System.Drawing.FontStyle.Regular);
                Text t0 = new Text("No Tiles Found.");
                t0.font = f0;

                appendChild(t0);

                Text t1 = new Text();
                t1.width = this_width;
                t1.text = " ";
                appendChild(t1);

                Text t2 = new Text("Want to create your own?");
                t2.font = f0;
                appendChild(t2);

                Text t3 = new Text();
                t3.text = " ";
                appendChild(t3);

                Text t4 = new Text("Using a PC or Mac, visit");
                t4.font = f0;
                appendChild(t4);

                Text t5 = new Text("Create.Welreto.com");
                t5.font = new Font("Segoe Condensed", 10, System.Drawing.FontStyle.Bold);
                appendChild(t5);
            }
        }

    }
}
