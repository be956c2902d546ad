/*
 * Draws the gallery as a scrollable list, with a highlight rectangle behind the current node and a
 * two-line description in a separate lower canvas. Keyboard moves and mouse clicks go through the
 * root's iterator. Clicking a category opens or closes it through Gallery; clicking a tile opens a
 * detail view through the ZeroMenuNode, which must be set first. Once the current node reaches a
 * fixed y position, scrolling locks and the list animates upward to keep the highlighted node
 * there. Searches and store syncs replace the gallery drawable, and onGalleryResize tells
 * listeners the content may have changed size.
 */
using System;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	class GalleryCanvas : Canvas
	{
		public GalleryCanvas(string canvasName, int availWidth, int availHeight, ValsaVioControl clientControl, Canvas lower_canvas):base(null, canvasName, CanvasType._internal)
		{
			_clientControl = clientControl;
			_lower_canvas = lower_canvas;
			_availHeight = availHeight;
			_availWidth = availWidth;

			_lineJointBitmap = ValsaVioControl.Store.BitmapItem("/UI/Common/line-joint");
			_lineJointImage = new Image(_lineJointBitmap);

			// Every mouse-down on the canvas itself is marked handled. Node clicks arrive through
			// the root's OnMouseDown event instead.
			this.MouseDown += new GARREREN.LORRILIO.PocketPiccolo.PInputEventHandler(GalleryCanvas_OnMouseDown);

            // buildDrawable appends to the lower canvas, so _lower_canvas must already be
            // assigned.
            buildDrawable();

        }

        public event ClientEventHandler onGalleryResize;

        public ZeroMenuNode zeroMenuNode
        {
            set { _zero_menu_node = value; }
        }
        public TabItem tabItem
        {
            set { _tabItem = value; }
        }
        public float getContentHeight()
        {
            return _galleryDrawable.Height;
        }
        public bool ScrollingLocked
        {
            get { return _scrolling_locked; }
        }

        /// <summary>
        /// Regaining focus redraws the highlight and description; losing focus removes both.
        /// </summary>
        public override void OnFocusGained() {
            selectNode();
        }
        public override void OnFocusLost()
        {
            RemoveChild(_highlight);
            _desc_lower.text = "";
            _desc_upper.text = "";
        }
        /// <summary>
        /// Sends the iterator back to its start. If the list was locked, it also unlocks and
        /// animates to the pan for the new current node.
        /// </summary>
        public void Reset()
        {
            _gallery.Root.getIterator().Reset();
            if (_scrolling_locked)
            {
                _scrolling_locked = false;
                OnGalleryScroll(canvasPanned());
            }
        }
        public void OnClear()
        {
            removeChild(_galleryDrawable);
            _gallery.OnClear();
            _galleryDrawable = _gallery.Root.getDrawable();
            appendChild(_galleryDrawable);
            _scrolling_locked = false;
            selectNode();
        }
        /// <summary>
        /// The drawable is detached before the search and fetched again afterwards, because the
        /// root is reset and pruned in between. The scroll lock is dropped, but no highlight is
        /// drawn here.
        /// </summary>
        public bool OnSearch(string query)
        {
            removeChild(_galleryDrawable);
            _gallery.Root.reset();
            bool draw_needed = _gallery.OnSearch(query);
            _galleryDrawable = _gallery.Root.getDrawable();
            appendChild(_galleryDrawable);
            _scrolling_locked = false;
            return draw_needed;
        }

		private void buildDrawable()
		{
            _desc_upper = new Text();
            _desc_lower = new Text();
            _desc_group = new Group();
            _desc_group.setLayout(Layout.vertical);
            _desc_group.appendChild(_desc_upper);
            _desc_group.appendChild(_desc_lower);
            _desc_lower.textColor = new Color(255, 255, 255);
			_lower_canvas.appendChild(_desc_group);
			// The brush and pen are static, so all instances share them, and each construction
			// reassigns them.
			_brush = new System.Drawing.SolidBrush(Constants.ZERO_MENU_BAR_GREEN3);
			_pen = new ValsaVio.Client.WrappedTypes.Pen(Constants.ZERO_MENU_BAR_GREEN3);

			//Try to load gallery from store,
			//If failed, construct gallery in memory
			GalleryBuilder.getInstance().onGallerySynced += new ClientEventHandler(onGallerySync);
			onGalleryRefresh(null);
        }
        public void onGalleryRefresh(ClientEventArgs args)
        {
            // The old drawable is removed only while it still has a parent, so the first call,
            // with nothing built yet, skips the removal.
            if(_galleryDrawable != null &&
               _galleryDrawable.parent != null)
                removeChild(_galleryDrawable);
            init();
        }
        public void onGallerySync(ClientEventArgs args)
        {
            onGalleryRefresh(args);
            if (onGalleryResize != null)
                onGalleryResize(new ClientEventArgs(null));
        }
        private void init()
		{
            _scrolling_locked = false;
			_gallery = GalleryBuilder.getInstance().getGallery();
            // Subscribes to the root of whatever gallery the builder holds now; a rebuilt gallery
            // brings a new root and a new subscription.
            _gallery.Root.OnMouseDown += new ClientEventHandler(Gallery_OnMouseDown);
			_galleryDrawable = _gallery.Root.getDrawable();
			appendChild(_galleryDrawable);

			selectNode();

            Drawable cur_drawable = _gallery.Root.getIterator().Current.getDrawable();
            float node_height = cur_drawable.height;
            // The lock row is half the available height in rows, rounded up, using the current
            // node's height for every row. Example: height 200 and rows of 30 give ceil(3.33) = 4,
            // so _lock_y_pos is 120.
            _lock_offset = (int)System.Math.Ceiling(_availHeight / node_height / 2);
            _lock_y_pos = _lock_offset * node_height;
		}

        public override bool OnClick()
        {
            GalleryNode node = _gallery.Root.getIterator().Current;

            if (node.Category)
            {
                // Pan is measured before and after the toggle because opening or closing a
                // category moves the node positions; the camera scrolls only when the pan actually
                // changes; the scroll lock and the highlight follow the current node either way.
                float cur_pan = canvasPanned();

                _gallery.OnClick(node);
                addNodeDesc();

                float new_pan = canvasPanned();
                if (cur_pan != new_pan)
                {
                    OnGalleryScroll(new_pan);
                }
                if (_scrolling_locked)
                    if (!lockScrolling())
                        _scrolling_locked = false;
                selectNode();
                if (onGalleryResize != null)
                    onGalleryResize(new ClientEventArgs(null));
            }
            else
            {
                TileNode tileNode = node as TileNode;
                // The tile's summary opens in a detail view. _zero_menu_node and _tabItem come
                // from the property setters.
                _zero_menu_node.DisplayDetailView(TileNode.getTileSummary(tileNode), _tabItem);
            }
            return true;
        }
        public void Gallery_OnMouseDown(ClientEventArgs args)
        {
            GalleryNode node = args.sender as GalleryNode;
            // A click on the current node acts like OnClick. A click elsewhere only moves the
            // selection, updates the scroll lock and takes focus for this canvas.
            if (node == _gallery.Root.getIterator().Current)
                OnClick();
            else
            {
                _gallery.Root.getIterator().Current = node;
                if (refreshScrollLock())
                    OnGalleryScroll(canvasPanned());
                selectNode();
                if (onGalleryResize != null)
                    onGalleryResize(new ClientEventArgs(null));
                if (_zero_menu_node.Focus != this)
                    _zero_menu_node.Focus = this;
            }
        }
		private void GalleryCanvas_OnMouseDown(object sender, GARREREN.LORRILIO.PocketPiccolo.Events.PInputEventArgs e)
		{
			e.Handled = true;
		}
 
        internal bool MoveLeft()
        {
            // On a tile, left moves to its category and toggles it. On an expanded category, it
            // collapses it. Otherwise it returns false and changes nothing.
            if (_gallery.Root.getIterator().Current.Tile)
            {
                _gallery.Root.getIterator().setCurrAsCategory();
                OnClick();
                if (refreshScrollLock())
                    OnGalleryScroll(canvasPanned());
                selectNode();
                return true;
            }
            else if (_gallery.Root.getIterator().Current.Expanded)
            {
                OnClick();
                return true;
            }
            return false;
        }
        internal bool MoveRight()
        {
            // Right only opens a collapsed category; it returns false otherwise.
            if (_gallery.Root.getIterator().Current.Category &&
                _gallery.Root.getIterator().Current.Collapsed)
            {
                OnClick();
                return true; 
            }
            return false;
        }
        internal bool MoveDown()
        {
            bool moved = _gallery.Root.getIterator().MoveNext();
            // While locked, every step scrolls. The lock switches on once the node reaches the
            // lock position, and moving down never switches it off.
            if (_scrolling_locked)
                OnGalleryScroll(canvasPanned());
            if (lockScrolling())
                _scrolling_locked = true;
            selectNode();
            return moved;
        }
        internal bool MoveUp()
        {
            bool moved = _gallery.Root.getIterator().MovePrev();
            // Moving up while locked either unlocks without scrolling, when the node is now above
            // the lock position, or scrolls to keep it there.
            if (_scrolling_locked)
            {
                if (!lockScrolling())
                    _scrolling_locked = false;
                else
                    OnGalleryScroll(canvasPanned());
            }
            selectNode();
            return moved; 
        }

        private void selectNode()
        {
            if(_highlight != null && _highlight.parent != null)
                removeChild(_highlight);
            GalleryNode node = _gallery.Root.getIterator().Current;
            Drawable drawable = node.getDrawable();
            // While locked, the highlight sits at the lock position, where the scrolled list shows
            // the current node. Otherwise it sits at the node's own y.
            float yPos = _scrolling_locked ? _lock_y_pos : drawable.y;
            _highlight = Path.createRectangle(0, yPos, width, drawable.height);
            _highlight.Brush = _brush;
            _highlight.pen = _pen;
            AddChild(_highlight);
            // Sent to the back so it draws behind the node.
            _highlight.MoveToBack();
            addNodeDesc();
        }
        private void addNodeDesc()
        {
            _desc_lower.text = "";
            _desc_upper.text = "";
            _desc_upper.visible = false;
            _desc_lower.visible = false;
            GalleryNode node = _gallery.Root.getIterator().Current;
            // Expanded category: both lines empty and hidden. Collapsed category: a prompt. Tile
            // already in the zoom space: a notice above its short description. Any other tile:
            // just its short description.
            if (node.Category)
            {
                if (node.Expanded)
                {
                    //do nothing
                }
                else
                {
                    _desc_upper.visible = true;
                    _desc_upper.text = CATEGORY_DESC;
                    _desc_upper.textColor = new Color(Constants.ZERO_MENU_BAR_GREEN3);
                }
            }
            else if ((node as TileNode).InZoomSpace())
            {
                _desc_upper.text = IN_ZOOMSPACE;
                _desc_upper.textColor = new Color(255, 127, 0 );
                _desc_lower.text = (node as TileNode).getShortDesc();
                _desc_upper.visible = true;
                _desc_lower.visible = true;
            }
            else
            {
                _desc_upper.visible = true;
                _desc_upper.text = (node as TileNode).getShortDesc();
                _desc_upper.textColor = new Color(255, 255, 255);
            }
        }
        public float getClipY(float max_height)
        {
            // Counts whole rows downward from the current node on a cloned iterator, so the
            // selection does not move. Example: rows of 30 and max_height 100 add 30, 60, 90, then
            // 120 reaches 100, so 90 is returned. If the list ends first, max_height is returned.
            GalleryIterator iter = _gallery.Root.getIterator().clone();
            float node_height = iter.Current.getDrawable().height;
            float curHeight = node_height;
            while (iter.MoveNext() == true)
            {
                curHeight += node_height;
                if (curHeight >= max_height)
                    return curHeight - node_height;
            }
            return max_height;              
        }

		public float canvasPanned()
		{
            Drawable cur_drawable = _gallery.Root.getIterator().Current.getDrawable();
            // Nodes above the lock position need no pan. Past it, the pan keeps the node
            // _lock_offset rows from the top. Example with 4 rows of 30: a node at y 180 gives 180
            // - 120 = 60.
            if (cur_drawable.y < _lock_y_pos)
                return 0;
            float pos = cur_drawable.y - _lock_offset * cur_drawable.Height;
            return pos > 0 ? pos : 0;
		}
        public bool lockScrolling()
        {
            Drawable cur_drawable = _gallery.Root.getIterator().Current.getDrawable();
            return (cur_drawable.y >= _lock_y_pos);
        }
        private bool refreshScrollLock()
        {
            // Returns true whenever the list was locked (even if it stays locked, so the pan is
            // recomputed) or has just become locked. Only an unlocked node staying above the lock
            // position returns false.
            bool lock_scroll_changed = false;
            if (_scrolling_locked)
            {
                if (!lockScrolling())
                    _scrolling_locked = false;
                lock_scroll_changed = true;
            }
            else if (lockScrolling())
            {
                _scrolling_locked = true;
                lock_scroll_changed = true;
            }
            return lock_scroll_changed;
        }
        public void OnGalleryScroll(float newPos)
        {
            // InTransition stays true until afterGalleryScroll runs at the end of the duration-350
            // animation to y = -newPos.
            _clientControl.InTransition = true;
            PActivity petalFanAct = _galleryDrawable.AnimateToPositionScaleRotation(0, -newPos, 1, 0, 350);
            petalFanAct.ActivityFinished = new ActivityFinishedDelegate(afterGalleryScroll);
            _clientControl.Activities.Add(petalFanAct);
        }
		public void afterGalleryScroll(PActivity activity)
		{	
			_clientControl.Activities.Remove(activity);
			_clientControl.InTransition = false;
		}


        #region private variables
        private Gallery _gallery;
		private Drawable _galleryDrawable;
		private ZeroMenuNode _zero_menu_node;
		private ValsaVioControl _clientControl;
		private Canvas _lower_canvas;
        private const string CATEGORY_DESC = "Select a category to see Tiles.";
        private const string IN_ZOOMSPACE = "Tile is already in your zoom space.";
		private TabItem _tabItem;
        private Path _highlight;
        private Text _desc_upper;
        private Text _desc_lower;
        private Group _desc_group;
		private Image _lineJointImage;
		private ZZBitmap _lineJointBitmap;
        /// <summary>
        /// Both set in init: the lock row count, and that many rows' height.
        /// </summary>
        private int _lock_offset;
        private float _lock_y_pos; 
		private int _availHeight;
		private int _availWidth;
        /// <summary>
        /// True while the current node is at or past the lock position and the list is scrolled to
        /// hold it there.
        /// </summary>
        private bool _scrolling_locked;
        private static System.Drawing.SolidBrush _brush;
        private static ValsaVio.Client.WrappedTypes.Pen _pen;
        #endregion
    }
}
