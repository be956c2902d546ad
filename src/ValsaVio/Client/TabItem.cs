/*
 * Base for the menu's tabs: an upper canvas holds a PClip showing a window onto a taller scrolling
 * canvas, optionally with a lower canvas below, and up/down scrollbar images are attached as
 * scrolling allows. Subclasses set _lowerCanvas before InitUpperCanvas, which builds the clip, the
 * scrolling canvas and the scrollbars, then call InitScrolling once the content height is known.
 * MoveUp and MoveDown animate the scrolling canvas by steps of _dy between 0 and _bottomPos,
 * holding InTransition until ScrollAnimationFinished updates the scrollbars and refocuses.
 * Scrollbar bitmaps are static and loaded once.
 */
using System;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;

using ValsaVio.Client.WrappedTypes;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    abstract class TabItem
    {
        //constants
        internal const string DELETED_CANVAS_NAME = "deleted-tab";
        internal const string FEATURED_CANVAS_NAME = "featured-tab";
        internal const string HELP_CANVAS_NAME = "help-tab";
        internal const string INBOX_CANVAS_NAME = "inbox-tab";
        internal const string OPTIONS_CANVAS_NAME = "options-tab";
        internal const string POPULAR_CANVAS_NAME = "popular-tab";
        internal const string UPPER_CANVAS_NAME = "-upper-canvas";
        internal const string LOWER_CANVAS_NAME = "-lower-canvas";
        internal const string SCROLLING_CANVAS_NAME = "-scrolling-canvas";
        protected const int LOWER_CANVAS_HEIGHT = 60;

        //data fields
        protected static ZZBitmap _scrollbarUpBitmap;
        protected static ZZBitmap _scrollbarDownBitmap;

        protected Canvas _upperCanvas;
        protected Canvas _scrollingCanvas;
        protected PClip _clipNode;
        protected Canvas _lowerCanvas = null;

        protected ZeroMenuNode _node;
        protected int _y;
        protected int _width;
        protected int _height;
        /// <summary>
        /// Height left for the upper canvas; InitUpperCanvas takes the lower canvas's height out of
        /// it.
        /// </summary>
        protected int _availHeight;
        /// <summary>
        /// _bottomPos is the largest scroll position and _dy the scroll step; InitScrolling sets
        /// both.
        /// </summary>
        protected int _bottomPos;
        protected int _dy;
        protected Drawable _closeButton;
        /// <summary>
        /// Element refocused after a scroll animation; it is set through Focus, and MoveFocus needs
        /// it.
        /// </summary>
        protected Drawable _focus;
        protected bool _allowItemDelete;
        protected bool _allowItemSend;

        private Image _scrollbarUp;
        private Image _scrollbarDown;

        protected bool _scrollUp;
        protected bool _scrollDown;

        /// <summary>
        /// How far the scrolling canvas is moved up, from 0 to _bottomPos.
        /// </summary>
        protected int _currentPos;

        private ValsaVioControl _clientControl;
        protected ValsaVioControl clientControl { get { return _clientControl; } }

        protected TabControl _tabControl;
        protected TabControl tabControl { get { return _tabControl; } }

        //constructor
        protected TabItem(int y, int width, int height, int availHeight,
            ValsaVioControl clientControl,
            ZeroMenuNode node,
            Drawable closeButton,
            TabControl tabControl)
        {
            _y = y;
            _width = width;
            _height = height;
            _availHeight = availHeight;
            _clientControl = clientControl;
            _tabControl = tabControl;
            _node = node;
            _closeButton = closeButton;
            _allowItemDelete = false;
            _allowItemSend = false;

            string scrollBar_up_and_down_folder_path = "/UI/Common/";
            try
            {
                // Only the up bitmap is checked, so both load on the first construction and later
                // tabs reuse them. A load failure is logged with the folder and rethrown, so the
                // tab is not built.
                if (_scrollbarUpBitmap == null)
                {
                    _scrollbarUpBitmap = ValsaVioControl.Store.BitmapItem(scrollBar_up_and_down_folder_path + "Scrollbar-Up");
                    _scrollbarDownBitmap = ValsaVioControl.Store.BitmapItem(scrollBar_up_and_down_folder_path + "Scrollbar-Down");
                }
            }
            catch (Exception loadError)
            {
                LOG.INFO("Error loading from store folder " + scrollBar_up_and_down_folder_path);
                throw loadError;
            }
        }

        internal virtual void FinishLoadingUI()
        { }

        internal Canvas getUpperCanvas()
        {
            return _upperCanvas;
        }

        internal Canvas getLowerCanvas()
        {
            return _lowerCanvas;
        }

        internal Canvas ScrollingCanvas { get { return _scrollingCanvas; } }

        internal virtual Canvas getSearchCanvas()
        {
            return null;
        }

        /// <summary>
        /// Default scrolling canvas; the suffix is added here, so "popular-tab" gives
        /// "popular-tab-scrolling-canvas".
        /// </summary>
        internal virtual Canvas getScrollingCanvas(string name, int width, int height)
        {
            return new TileListCanvas(
                  name + SCROLLING_CANVAS_NAME,
                  _lowerCanvas,
                  clientControl, //needed for scrolling
                  _node,
                  this); //needed for callbacks
        }

        /// <summary>
        /// The visible height of the upper canvas.
        /// </summary>
        internal int ScrollOffset { get { return (int)_upperCanvas.Height; } }

        internal Drawable CloseButton { get { return _closeButton; } }

        internal Drawable Focus { set { _focus = value; } }

        internal virtual bool IsTileListTab { get { return true; } }

        internal bool AllowItemDelete { get { return _allowItemDelete; } }

        internal bool AllowItemSend { get { return _allowItemSend; } }

        internal virtual void ResetScrollPosition()
        {
            _currentPos = 0;
            _scrollUp = false;
            _scrollDown = false;
            // Resets to the top and flags the down arrow only when the content is taller than the
            // view; the arrows are not re-attached until AddScrollbars runs.
            if (_scrollingCanvas.Height > _upperCanvas.Height)
                _scrollDown = true;
        }

        internal void ClearTileList()
        {
            if (_scrollingCanvas is TileListCanvas)
                (_scrollingCanvas as TileListCanvas).ClearTileList();
        }

        /// <summary>
        /// The lower canvas must already be set for its height to come out of _availHeight. For
        /// example, 400 available with a 60-high lower canvas leaves 340 for the upper canvas at
        /// _y. Rails are skipped for the help and options tabs, compared by the raw name.
        /// </summary>
        protected virtual void InitUpperCanvas(string name)
        {
            _upperCanvas = new Canvas(null, name + UPPER_CANVAS_NAME, CanvasType._internal);

            if (_lowerCanvas != null)
                _availHeight -= (int)_lowerCanvas.Height; //make space for the lower canvas

            _upperCanvas.SetBounds(0, 0, _width, _availHeight);
            _upperCanvas.SetOffset(0, _y);

            if (name != HELP_CANVAS_NAME && name != OPTIONS_CANVAS_NAME)
                TileListCanvas.DrawRails(_upperCanvas);

            addScrollingCanvas(name, _availHeight);
        }

        /// <summary>
        /// The clip node goes into the upper canvas and the scrolling canvas into the clip, both
        /// canvas_height high at first; subclasses' focus code matches the scrolling canvas's id
        /// "scrolling-canvas".
        /// </summary>
        protected void addScrollingCanvas(string name, int canvas_height)
        {
            _clipNode = new PClip();
            _clipNode.SetBounds(0, 0, _width + 1, canvas_height); //plus 1 to make the white rail show

            _upperCanvas.AddChild(_clipNode);

            _scrollingCanvas = getScrollingCanvas(name, _width, canvas_height);
            _scrollingCanvas.MoveToFront();
            _scrollingCanvas.setBounds(0, 0, _width, canvas_height);
            _scrollingCanvas.SetOffset(0, 0);
            _scrollingCanvas.focusable = true;
            _scrollingCanvas.id = "scrolling-canvas";

            _clipNode.AddChild(_scrollingCanvas);

            buildScrollBars();
        }

        /// <summary>
        /// Needs _upperCanvas, because the down image's place comes from its height. Both images
        /// sit at x = width − up-bitmap width; the up image is CornerSize from the top and the down
        /// image CornerSize above the bottom. AddScrollbars attaches them later.
        /// </summary>
        protected void buildScrollBars()
        {
            _scrollbarUp = new Image(_scrollbarUpBitmap);
            _scrollbarUp.SetOffset(_width - _scrollbarUpBitmap.Width, _node.CornerSize);

            _scrollbarDown = new Image(_scrollbarDownBitmap);
            _scrollbarDown.SetOffset(_width - _scrollbarUpBitmap.Width, _upperCanvas.Height - _scrollbarUpBitmap.Height - _node.CornerSize);
        }

        /// <summary>
        /// Acts only when content plus CornerSize overflows the view. For example, view 300,
        /// content 700 and CornerSize 8 give _bottomPos 700 − 300 + 8 = 408 and _dy 270. Otherwise
        /// _bottomPos and _dy keep their values.
        /// </summary>
        protected void InitScrolling(int contentHeight)
        {
            if (contentHeight + _node.CornerSize > _upperCanvas.Height)
            {
                _scrollingCanvas.setBounds(0, 0, _width, contentHeight);
                _bottomPos = (int)(_scrollingCanvas.Height - _upperCanvas.Height + _node.CornerSize);
                _dy = (int)(_upperCanvas.Height * 0.9);
            }
        }

        /// <summary>
        /// Undoes InitScrolling: the scrolling canvas goes back to the top at the view's height,
        /// which leaves nothing to scroll to, and the scrollbars are taken away.
        /// </summary>
        protected void StopScrolling()
        {
            _scrollingCanvas.setBounds(0, 0, _width, _availHeight);
            _scrollingCanvas.SetOffset(0, 0);
            _bottomPos = 0;
            ResetScrollPosition();
            RemoveScrollbars();
        }

        internal virtual bool MoveLeft()
        {
            return false; //no sideways movement on bottom row buttons
        }

        internal virtual bool MoveRight()
        {
            return false;
        }

        /// <summary>
        /// Scrolls up one step and returns true at the top edge. From 408 with _dy 270, it moves to
        /// 138. Next, 138 ≤ 270, so it moves the last 138 to 0, hides the up arrow and reports the
        /// edge. At 0 it moves nothing and reports the edge.
        /// </summary>
        internal virtual bool MoveUp()
        {
            bool atEdge = false;
            int dy = _dy;

            _scrollUp = true;
            _scrollDown = true;
            if (_currentPos == 0) { dy = 0; atEdge = true; }
            else if (_currentPos <= _dy) { _scrollUp = false; dy = _currentPos; atEdge = true; }
            else if (_currentPos < 0) { dy = -_currentPos; atEdge = true; }
            if (dy != 0)
            {
                _currentPos -= dy;

                clientControl.InTransition = true;
                // The canvas moves to y = −_currentPos over 600, with InTransition set until
                // ScrollAnimationFinished clears it.
                PActivity a = _scrollingCanvas.AnimateToPositionScaleRotation(0, -_currentPos, 1, 0, 600);
                a.ActivityFinished = new ActivityFinishedDelegate(ScrollAnimationFinished);
                clientControl.Activities.Add(a);
            }

            return atEdge;
        }

        /// <summary>
        /// Scrolls down one step and returns true at the bottom edge. Toward 408 with _dy 270, it
        /// moves from 0 to 270. With 138 left, it moves to 408, hides the down arrow and reports
        /// the edge. At 408 it moves nothing.
        /// </summary>
        internal virtual bool MoveDown()
        {
            bool atEdge = false;
            int dy = _dy;

            _scrollUp = true;
            _scrollDown = true;
            if (_currentPos == _bottomPos) { dy = 0; atEdge = true; }
            else if (_bottomPos - _currentPos <= _dy) { dy = _bottomPos - _currentPos; _scrollDown = false; atEdge = true; }
            else if (_currentPos > _bottomPos) { dy = _currentPos - _bottomPos; atEdge = true; }
            if (dy != 0)
            {
                _currentPos += dy;

                clientControl.InTransition = true;
                PActivity a = _scrollingCanvas.AnimateToPositionScaleRotation(0, -_currentPos, 1, 0, 600);
                a.ActivityFinished = new ActivityFinishedDelegate(ScrollAnimationFinished);
                clientControl.Activities.Add(a);
            }

            return atEdge;
        }

        /// <summary>
        /// Runs when a scroll animation ends: it matches the arrows to the flags, restores focus,
        /// then drops the activity and clears InTransition.
        /// </summary>
        internal void ScrollAnimationFinished(PActivity activity)
        {
            AddScrollbars();
            MoveFocus();

            clientControl.Activities.Remove(activity);
            clientControl.InTransition = false;
        }

        /// <summary>
        /// Attaches or detaches each arrow to match its flag, checking parent so an arrow is never
        /// added twice.
        /// </summary>
        internal void AddScrollbars()
        {
            if (_scrollUp && _scrollbarUp.parent == null)
                _upperCanvas.AddChild(_scrollbarUp);
            else if (!_scrollUp && _scrollbarUp.parent != null)
                _upperCanvas.removeChild(_scrollbarUp);

            if (_scrollDown && _scrollbarDown.parent == null)
                _upperCanvas.AddChild(_scrollbarDown);
            else if (!_scrollDown && _scrollbarDown.parent != null)
                _upperCanvas.removeChild(_scrollbarDown);
        }

        internal virtual void RemoveScrollbars()
        {
            if (_scrollbarUp.parent != null)
                _upperCanvas.removeChild(_scrollbarUp);
            if (_scrollbarDown.parent != null)
                _upperCanvas.removeChild(_scrollbarDown);
        }

        internal virtual void AddTile(TileSummary tile)
        {
        }

        internal virtual void SetInitialFocus()
        { }

        /// <summary>
        /// Requires _focus to have been set through Focus beforehand.
        /// </summary>
        internal void MoveFocus()
        {
            _focus.requestFocus();
        }

        internal void AddEmptyListText()
        {
            if (_scrollingCanvas is TileListCanvas)
                (_scrollingCanvas as TileListCanvas).AddEmptyListMsg();
        }

        /// <summary>
        /// Left-aligned text of fixed width whose height follows its content, placed at (hPos,
        /// vPos).
        /// </summary>
        protected Text InitText(int hPos, int vPos, int width, Font font)
        {
            Text t = new Text();
            t.textAlignment = TextAlignment.left;
            t.boundsMode = BoundsMode.autoHeight;
            t.width = width;
            t.font = font;
            t.SetOffset(hPos, vPos);
            return t;
        }

        internal virtual void KeyDown(Keys key)
        {
        }

        internal virtual void OnFocusGained()
        { }

        internal virtual void OnFocusLost()
        { }
    }
}
