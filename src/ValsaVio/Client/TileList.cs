/*
 * Shows a list of tile summaries as rows inside a canvas. Each row has the sender right-aligned on
 * the left, a clickable thumbnail at the horizontal center, and the tile name left-aligned on the
 * right. All rows sit in one scrolling layer inside a clip node. Layout is measured once, from the
 * first tile's thumbnail and name, and the same step places the two fixed bars that frame the
 * center row. MoveUp and MoveDown change the current row and animate the scrolling layer by one
 * row height; when the animation ends, that row's message appears in a separate message canvas.
 * Focus passes between this list and its tab's close button, which adds or removes a highlight and
 * recolors the bars. Confirming the current row, or clicking a thumbnail, opens that tile's detail
 * view through the menu node. TileSummary is the data record each row is built from.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using System.Drawing;

using ValsaVio.Client.Network;

using ValsaVio.Diagnostics;

using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Activities;


namespace ValsaVio.Client
{
    /// <summary>
    /// Canvas with no tile of its own, created as an internal canvas type and driven by its menu
    /// node and tab item.
    /// </summary>
    internal class TileListCanvas : Canvas
    {
        /// <summary>
        /// _tiles, _images and _lowerCanvasText are parallel: entry n of each belongs to the same
        /// row, and _currentTile indexes all three.
        /// </summary>
        private ArrayList _tiles;
        private ArrayList _images;
        private ArrayList _lowerCanvasText;
        /// <summary>
        /// Index of the row shown at the center; 0 for a new or cleared list.
        /// </summary>
        private int _currentTile;
        /// <summary>
        /// Target y offset of the scrolling layer. It drops by one row stride per step down and
        /// rises per step up, so it stays at 0 or below.
        /// </summary>
        private int _currentScrollPos;
        /// <summary>
        /// Layout values set by AddBackground, computed once from the first tile and reused for
        /// every later row.
        /// </summary>
        private int _vCenter;
        private int _hCenter;
        private int _vTextInitialPos;
        private int _barTopInitialPos;
        private int _vImageInitialPos;
        private int _hImagePos;
        private int _bar1Width;
        private int _bar2Width;
        private int _bar1HPos;
        private int _bar2HPos;
        /// <summary>
        /// Y distance from the first row to where the next added row goes; it grows by the
        /// thumbnail height plus 1 for each row.
        /// </summary>
        private int _itemOffset = 0;

        /// <summary>
        /// Holds every row widget and moves as one piece when scrolling. _topLayer holds the
        /// highlight and does not scroll.
        /// </summary>
        private Group _scrollingLayer;
        private Group _topLayer;

        private Canvas _messageCanvas;
        private Text _messageText;

        private ZeroMenuNode _node;
        /// <summary>
        /// Clips both layers to the canvas bounds, which are set when the first tile arrives.
        /// </summary>
        private PClip _clipNode;

        /// <summary>
        /// Set by the first AddTile. ClearTileList does not reset it, so the layout from the first
        /// tile ever added stays in force.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// Paths of the current highlight. An empty list means no highlight is shown, which
        /// AddCenterRect checks so it does not draw the highlight twice.
        /// </summary>
        private ArrayList _centerRectDrawables;
        private Path _leftBar;
        private Path _rightBar;
        private Path _leftBarShadow;
        private Path _rightBarShadow;

        private TabItem _tabItem;

        private string _emptyListMsg;
        private Text _emptyListText;
        /// <summary>
        /// Static, but each instance reassigns it when it first builds its own empty-list text.
        /// </summary>
        private static WrappedTypes.Font _emptyListFont;
        private Image _emptyListBorderImage;

        /// <summary>
        /// Used only by DrawRails and HideRails, so the rails follow this constant rather than the real
        /// thumbnail width.
        /// </summary>
        private const int DEFAULT_THUMBNAIL_WIDTH = 47;
        private const int BAR_HEIGHT = 22;
        private const int BOX_LINE_WIDTH = 2;
        private const int SHADOW_WIDTH = 2;
        private const int BORDER = 1;
        private const int GAP = 0;
        /// <summary>
        /// Gap between the thumbnail edges and the inner ends of the bars.
        /// </summary>
        private const int CENTER_BOX_SIZE = 6;

        private const int MESSAGE_TEXT_MARGIN = 6;
        private const int TEXT_MARGIN = 2;
        /// <summary>
        /// Nominal limits for TruncateText, which adjusts them for each string.
        /// </summary>
        private const int MAX_SENDER_LENGTH = 13;
        private const int MAX_TILE_NAME_LENGTH = 13;

        /// <summary>
        /// Shared by every instance and loaded by the first one constructed.
        /// </summary>
        private static ZZBitmap _emptyListBorderBitmap = null;

		    private ValsaVioControl _clientControl;

        internal ValsaVioControl clientControl
        {
            get { return _clientControl; }
        }

        /// <summary>
        /// Stores its collaborators, then LoadUI builds the layers before any tile is added.
        /// </summary>
        internal TileListCanvas(string title, Canvas messageCanvas, ValsaVioControl clientControl, 
                                      ZeroMenuNode node, TabItem tabItem)
            : base(null, title, CanvasType._internal) 
        {
            _messageCanvas = messageCanvas;
            _clientControl = clientControl;
            _node = node;
            _tabItem = tabItem;
            LoadUI();
        }

        private void LoadUI()
        {
            _tiles = new ArrayList();
            _images = new ArrayList();
            _lowerCanvasText = new ArrayList();
            _centerRectDrawables = new ArrayList();

            // A press anywhere on the canvas gives it focus. Thumbnail clicks are wired separately
            // in AddTile.
            MouseDown += new PInputEventHandler(TileListCanvas_MouseDown);

            _scrollingLayer = new Group();
            _topLayer = new Group();

            _clipNode = new PClip();
            _clipNode.AddChild(_scrollingLayer);
            // Added in this order, so _topLayer sits above _scrollingLayer and the highlight draws
            // over the thumbnails.
            _clipNode.AddChild(_topLayer);

            if (null == _emptyListBorderBitmap)
            {
                string directory = "/UI/Common/";
                try
                {
                    _emptyListBorderBitmap =
                     ValsaVioControl.Store.BitmapItem(directory + "zero-menu-empty-list-background");
                }
                catch (Exception e)
                {
                    LOG.INFO("Error loading from store folder " + directory);
                    // A load failure is logged with the folder and rethrown, so construction fails
                    // and the bitmap stays null for the next instance to try.
                    throw e;
                }
            }

            // Only the clip node is added here. The bars and the empty-list items are later added
            // straight to the canvas, outside the clip.
            base.AddChild(_clipNode);

        }

        internal string EmptyListMsg
        {
            set { _emptyListMsg = value; }
        }

        internal ArrayList Tiles
        {
            get { return _tiles; }
        }

        internal static void DrawRails(Canvas canvas)
        {
            // Both rails sit one pixel outside a centered strip DEFAULT_THUMBNAIL_WIDTH wide. With
            // integer division, a 240-wide canvas gives (240 - 47) / 2 - 1 = 95 and (240 + 47) / 2
            // + 1 = 144.
            int leftBounds = ((int)canvas.Width - DEFAULT_THUMBNAIL_WIDTH) / 2 - 1;
            int rightBounds = ((int)canvas.Width + DEFAULT_THUMBNAIL_WIDTH) / 2 + 1;

            WrappedTypes.Pen pen = new WrappedTypes.Pen(Constants.COLOR_GREY);

            Path leftRail = Path.createRectangle(leftBounds, 0, 1, canvas.Height);
            leftRail.pen = pen;
            canvas.AddChild(leftRail);

            Path rightRail = Path.createRectangle(rightBounds, 0, 1, canvas.Height);
            rightRail.pen = pen;
            canvas.AddChild(rightRail);

        }

        /// <summary>
        /// Takes away the rails DrawRails added, found as the canvas's paths at the two rail
        /// positions, which are worked out the same way.
        /// </summary>
        internal static void HideRails(Canvas canvas)
        {
            int leftBounds = ((int)canvas.Width - DEFAULT_THUMBNAIL_WIDTH) / 2 - 1;
            int rightBounds = ((int)canvas.Width + DEFAULT_THUMBNAIL_WIDTH) / 2 + 1;

            // Walks backwards so that removing a child does not shift the indexes still to be
            // visited. It removes any path whose x matches either rail position, whatever added
            // it.
            for (int i = canvas.ChildrenCount - 1; i >= 0; i--)
            {
                Path rail = canvas.GetChild(i) as Path;
                if (null != rail && (rail.x == leftBounds || rail.x == rightBounds))
                    canvas.RemoveChild(rail);
            }
        }

        internal void AddTile(TileSummary tile, string message)
        {

            // Both labels are shortened before the row is built.
            Text sender = new Text(TruncateText(tile.Sender, MAX_SENDER_LENGTH));
            Text name = new Text(TruncateText(tile.Name, MAX_TILE_NAME_LENGTH));

            Button image = new Button(ButtonType.simple);

            //Save the tile index in case this thumbnail is clicked.
            image.id = _tiles.Count.ToString();

            image.EnabledBitmap = tile.ThumbBitmap;

            image.onClick += new ClientEventHandler(thumbnail_onClick);

            // Adding a real row takes down the empty-list message if it is showing.
            if (null != _emptyListText && ChildrenCount > 0 &&
                ChildrenReference.Contains(_emptyListText))
            {
                RemoveEmptyListMsg();
            }

            // Rows are added to the lists before the first-time layout, keeping them in step with
            // the index stored in the button id.
            _tiles.Add(tile);
            _images.Add(image);
            _lowerCanvasText.Add(message);

            // The first tile's thumbnail and name set the center-row geometry for every later row;
            // the message text and clip bounds are also prepared once, here.
            if (false == _initialized)
            {
                _initialized = true;
                AddBackground(image, name);
                InitLowerCanvasMessage();
                _clipNode.SetBounds(this.x, this.y, this.width, this.height);
            }

            sender.textAlignment = TextAlignment.right;
            // The sender text ends 4 pixels (shadow 2 + margin 2) before the left bar's computed
            // start.
            sender.width = _bar1HPos - (SHADOW_WIDTH + TEXT_MARGIN); // 4
            sender.SetOffset(SHADOW_WIDTH, _vTextInitialPos + _itemOffset);
            _scrollingLayer.AddChild(sender);

            name.textAlignment = TextAlignment.left;
            // The name runs from 2 pixels past the right bar's start to the canvas edge, less the
            // same 4 pixels.
            name.width = width - _bar2HPos - (SHADOW_WIDTH + TEXT_MARGIN); // 4
            name.SetOffset(_bar2HPos + 2, _vTextInitialPos + _itemOffset);
            _scrollingLayer.AddChild(name);

            image.SetOffset(_hImagePos, _vImageInitialPos + _itemOffset);
            _scrollingLayer.AddChild(image);
            // The border starts one pixel above and left of the thumbnail and scrolls with the
            // row.
            Path imageBorder = Path.createRectangle(image.x - 1, image.y - 1, 
                                                    image.width + 1, image.height + 1);

            WrappedTypes.Pen pen = new WrappedTypes.Pen(Constants.COLOR_GREY);
            imageBorder.pen = pen;
            _scrollingLayer.AddChild(imageBorder);

            // The next row starts one pixel below this thumbnail, so the row stride is the
            // thumbnail height plus 1, the same step MoveUp and MoveDown use.
            _itemOffset += (int)image.height + 1;
            
        }

        private string TruncateText(string inString, int maxChars)
        {
            char[] charString = inString.ToCharArray();

            int numOfSpecialChars = 0;

            int numOfi = 0;

            for (int i = 0; i < charString.Length; i++)
            {
                // Count upper-case letters except 'I'
                if (char.IsUpper(charString[i]) && charString[i] != 'I')
                {
                    numOfSpecialChars++;
                }

                if (charString[i] == 'i' || charString[i] == '1')
                {
                    numOfi++;
                }
            }

            maxChars -= numOfSpecialChars / 2;
            maxChars += numOfi / 2;

            // Strings shorter than the adjusted limit come back unchanged. Otherwise two
            // characters of the limit are given up for the three dots, and the cut length never
            // goes below 0.
            if (inString.Length < maxChars)
            {
                return inString;
            }
            else
            {
                return inString.Substring(0, Math.Max(0, maxChars - 2)) + "...";
            }
        }

        /// <summary>
        /// Removes the rows and resets the index, scroll position and row offset only when rows
        /// exist; the highlight is removed in every case. Bars and layout values are kept.
        /// </summary>
        internal void ClearTileList()
        {
            if (_tiles.Count > 0)
            {
                _scrollingLayer.RemoveAllChildren();
                _scrollingLayer.SetOffset(0, 0);
                _tiles.Clear();
                _images.Clear();
                _lowerCanvasText.Clear();
                _itemOffset = 0;
                _currentTile = 0;
                _currentScrollPos = 0;
            }
            RemoveCenterRect();
        }

        void TileListCanvas_MouseDown(object sender, PInputEventArgs e)
        {
            // Pressing the canvas shows the highlight and hands tab focus to this list; marking
            // the event handled stops further handling.
            AddCenterRect();

            _tabItem.Focus = this;
            _tabItem.MoveFocus();

            e.Handled = true;
        }

        /// <summary>
        /// Opens the current row's detail view. It returns true even for an empty list, where
        /// nothing happens.
        /// </summary>
        public override bool OnClick()
        {

            if (_tiles.Count > 0)
            {
                _node.DisplayDetailView((TileSummary)_tiles[_currentTile], _tabItem);
            }
            return true;
        }

        void thumbnail_onClick(ClientEventArgs args)
        {
            Button src = args.sender as Button;
            if (null != src)
            {
                // The id is the row index stored when AddTile created the button.
                int clickedIdex = int.Parse(src.id);
                _node.DisplayDetailView((TileSummary)_tiles[clickedIdex], _tabItem);
            }
        }

        /// <summary>
        /// Built with the first tile. Its width leaves MESSAGE_TEXT_MARGIN on both sides of the
        /// message canvas, and its height follows the text.
        /// </summary>
        private void InitLowerCanvasMessage()
        {
            _messageText = new Text();

            _messageText.textAlignment = TextAlignment.left;
            _messageText.boundsMode = BoundsMode.autoHeight;
            _messageText.width = _messageCanvas.width - (MESSAGE_TEXT_MARGIN * 2);
            _messageText.font = 
                new WrappedTypes.Font("Segoe Condensed", 10, FontStyle.Regular);
            _messageText.textColor = new WrappedTypes.Color(Constants.COLOR_WHITE);
            _messageText.SetOffset(MESSAGE_TEXT_MARGIN, MESSAGE_TEXT_MARGIN);

            _messageCanvas.AddChild(_messageText);
        }


        internal void SetMessageText()
        {
          // Does nothing before the first tile or while the list is empty; otherwise it shows the
          // message stored for the current row.
          if(_messageText != null && _lowerCanvasText.Count > 0)
          {
            _messageText.text = (string)_lowerCanvasText[_currentTile];
          }
        }
        
        internal void HideMessageText()
        {
            if (null != _messageText)
            {
                // Clears the text but keeps the widget for later SetMessageText calls.
                _messageText.text = "";
            }
        }

        /// <summary>
        /// Worked example for a 240 by 100 canvas with a 48-wide thumbnail: center x is 120, the
        /// thumbnail sits at x 96, the left bar runs from 0 and is 90 wide, and the right bar
        /// starts at 120 + 24 + 6 + 2 = 152 with width 240 - 152 - 1 = 87. Both bars are vertically
        /// centered on the canvas middle.
        /// </summary>
        private void AddBackground(Button thumbnail, Text name)
        {
            _vCenter = (int)this.height / 2;
            _hCenter = (int)this.width / 2;

            _vTextInitialPos = _vCenter - (int)name.height / 2;
            _barTopInitialPos = _vCenter - BAR_HEIGHT / 2;
            _vImageInitialPos = _vCenter - (int)thumbnail.height / 2;

            _hImagePos = _hCenter - (int)thumbnail.width / 2;
            _bar1HPos = _hCenter - (int)thumbnail.width / 2 - CENTER_BOX_SIZE;
            _bar1Width = _hImagePos - CENTER_BOX_SIZE;
            _bar2HPos = _hCenter + (int)thumbnail.width / 2 + CENTER_BOX_SIZE + SHADOW_WIDTH;
            _bar2Width = (int)this.width - _bar2HPos - 1;

            System.Drawing.Brush barBrush = new SolidBrush(Constants.COLOR_WHITE);
            WrappedTypes.Pen barPen = new WrappedTypes.Pen(Constants.COLOR_WHITE);
            WrappedTypes.Pen shadowPen = new WrappedTypes.Pen(Constants.COLOR_WHITE);

            _leftBar = Path.createRectangle(0, _barTopInitialPos, _bar1Width, BAR_HEIGHT);
            _leftBar.Brush = barBrush;
            _leftBar.pen = barPen;
            // Bars are added to the canvas itself, not the clip, so they stay fixed while rows
            // scroll past the center.
            AddChild(_leftBar);

            _rightBar = Path.createRectangle(_bar2HPos, _barTopInitialPos, _bar2Width, BAR_HEIGHT);
            _rightBar.Brush = barBrush;
            _rightBar.pen = barPen;
            AddChild(_rightBar);

            // These are zero-height rectangles, so each shadow draws as a line along the bottom
            // edge of its bar.
            _leftBarShadow =
                Path.createRectangle(0, _barTopInitialPos + BAR_HEIGHT, _bar1Width, 0);
            _leftBarShadow.pen = shadowPen;
            AddChild(_leftBarShadow);

            _rightBarShadow =
                Path.createRectangle(_bar2HPos, _barTopInitialPos + BAR_HEIGHT, _bar2Width, 0);
            _rightBarShadow.pen = shadowPen;
            AddChild(_rightBarShadow);

        }

        internal void RemoveCenterRect()
        {
            // Takes the highlight paths off the top layer and paints the bars and shadows white
            // again. The bar check covers a list that never had a tile, where no bars exist.
            foreach (Path p in _centerRectDrawables)
            {
                _topLayer.RemoveChild(p);
            }

            _centerRectDrawables.Clear();

            if (null != _leftBar)
            {
                //Restore bars to non-highlighted state.
                Brush max = new SolidBrush(Constants.COLOR_WHITE);
                WrappedTypes.Pen p1 = new WrappedTypes.Pen(Constants.COLOR_WHITE);
                WrappedTypes.Pen p2 = new WrappedTypes.Pen(Constants.COLOR_WHITE);

                // bar color
                _leftBar.Brush = max;
                _leftBar.pen = p1;

                _rightBar.Brush = max;
                _rightBar.pen = p1;

                // shdow color
                _leftBarShadow.pen = p2;
                _rightBarShadow.pen = p2;
            }
        }

        internal void AddCenterRect()
        {
            
            // Skips when a highlight is already up or the list is empty, so repeated focus events
            // do not stack highlights.
            if (0 == _centerRectDrawables.Count &&  _tiles.Count > 0)
            {
                // The highlight rectangle comes from the first thumbnail's full bounds, moved
                // up-left by BORDER and grown by BORDER.
                Button img = (Button)_images[0];
                float xpos = img.FullBounds.X - BORDER;
                float ypos = img.FullBounds.Y - BORDER;
                float width = img.width + BORDER;
                float height = img.height + BORDER;

                RectangleF rect = new RectangleF(xpos, ypos, width, height);
                Path[] highlightDrawables = ClientUtil.CreateThumbnailHighlight(rect, Constants.ZERO_MENU_BOX_GREY3); 
                {
                    foreach (Path p in highlightDrawables)
                    {
                        _topLayer.AddChild(p);
                        _centerRectDrawables.Add(p);
                    }
                }
                

                // Raised in this order so the top layer ends above the scrolling layer, and the
                // clip above the bars added straight to the canvas.
                _scrollingLayer.MoveToFront();
                _topLayer.MoveToFront();
                _clipNode.MoveToFront();

                //Update bars
                Brush max = new SolidBrush(Constants.ZERO_MENU_BAR_GREEN3);
                // Green fill and outline for the bars and grey for the shadows; RemoveCenterRect
                // puts both back to white.
                WrappedTypes.Pen p1 = new WrappedTypes.Pen(Constants.ZERO_MENU_BAR_GREEN3);
                WrappedTypes.Pen p2 = new WrappedTypes.Pen(Constants.ZERO_MENU_SHADOW_GREY3);

                // bar color
                _leftBar.Brush = max;
                _leftBar.pen = p1;

                _rightBar.Brush = max;
                _rightBar.pen = p1;

                // shdow color
                _leftBarShadow.pen = p2;
                _rightBarShadow.pen = p2;
            }

        }

        internal void AddEmptyListMsg()
        {
            // The text and the shared font are created once per instance, and later calls reuse
            // them.
            if (null == _emptyListText)
            {
                _emptyListText = new Text();
                _emptyListFont =
                  new WrappedTypes.Font("Segoe Condensed", 10, FontStyle.Regular);
            }

            if (null == _emptyListBorderImage)
            {
                // The border image is built once and centered on the canvas using the bitmap size.
                _emptyListBorderImage = new Image(_emptyListBorderBitmap);
                float xpos = (width - _emptyListBorderBitmap.Width) / 2;
                float ypos = (height - _emptyListBorderBitmap.Height) / 2;

                _emptyListBorderImage.SetOffset(xpos, ypos);
            }

            // The text matches the border width and is centered. Its offset is worked out after
            // the text is set, so the auto height is included.
            _emptyListText.width = _emptyListBorderBitmap.Width;
            _emptyListText.textAlignment = TextAlignment.center;
            _emptyListText.boundsMode = BoundsMode.autoHeight;
            _emptyListText.font = _emptyListFont;
            _emptyListText.text = _emptyListMsg;

            float xtxtpos = (width - _emptyListText.width) / 2;
            float ytxtpos = (height - _emptyListText.height) / 2;
            _emptyListText.SetOffset(xtxtpos, ytxtpos);

            // Both are added on every call; AddTile and RemoveEmptyListMsg take them off again.
            AddChild(_emptyListBorderImage);
            AddChild(_emptyListText);
        }

        internal void RemoveEmptyListMsg()
        {
            this.RemoveChild(_emptyListText);
            this.RemoveChild(_emptyListBorderImage);
        }

        /// <summary>
        /// Acts only while this list has focus. At the first row it cannot move, so it drops the
        /// highlight, passes focus to the close button and returns false.
        /// </summary>
        internal bool MoveUp()
        {
            bool canMove = false;

            if (this.hasFocus)
            {
                if (_currentTile > 0)
                {
                    canMove = true;

                    Button thumbnail = (Button)_images[_currentTile];
                    Button nextThumbnail = (Button)_images[_currentTile - 1];
                    // The step up uses the current thumbnail's height plus 1, the stride AddTile
                    // used to place the row.
                    int offsetToNext = (int)thumbnail.height + 1;
                    _currentTile--;

                    _currentScrollPos += offsetToNext;
                    AnimateScrolling();
                }

                if (false == canMove)
                {
                    this.RemoveCenterRect();

					_tabItem.Focus = _tabItem.CloseButton;
					_tabItem.MoveFocus();
                }
            }

            return canMove;
        }

        internal bool MoveDown()
        {
            bool canMove = false;

            // When the close button has focus, a down press only returns focus and the highlight
            // to the list, with no scrolling, and returns false.
            if (_tabItem.CloseButton.hasFocus)
            {
                this.AddCenterRect();
                _tabItem.Focus = this;
                _tabItem.MoveFocus();
                return false;
            }

            {
                if (_currentTile < _tiles.Count - 1)
                {
                    canMove = true;
                    Button thumbnail = (Button)_images[_currentTile];
                    Button nextThumbnail = (Button)_images[_currentTile + 1];
                    // The step uses the next thumbnail's height plus 1. The scroll offset drops by
                    // that amount, so the layer moves up and the next row reaches the center.
                    int offsetToNext = (int)nextThumbnail.height + 1;
                    _currentTile++;
                    _currentScrollPos -= offsetToNext;
                    AnimateScrolling();
                }
            }

            return canMove;
        }

        private void AnimateScrolling()
        {
            // InTransition stays true until TabScrollAnimationFinished runs.
            clientControl.InTransition = true;

            // Moves the layer to (0, _currentScrollPos) at scale 1 and rotation 0, with 600 as the
            // duration argument.
            PActivity scrollAnim =
                _scrollingLayer.AnimateToPositionScaleRotation(
                0, _currentScrollPos, 1, 0, 600);

           scrollAnim.ActivityFinished = new ActivityFinishedDelegate(TabScrollAnimationFinished);
           clientControl.Activities.Add(scrollAnim);

        }

        /// <summary>
        /// Runs when the scroll animation ends: it shows the new row's message, applies tab focus
        /// again, removes the activity from the control and clears the transition flag.
        /// </summary>
        internal void TabScrollAnimationFinished(PActivity activity)
        {
            SetMessageText();
            _tabItem.MoveFocus();
            clientControl.Activities.Remove(activity);
            clientControl.InTransition = false;
        }
    }

    /// <summary>
    /// Data record for one list row. Every field starts at its default value and is set through the
    /// properties.
    /// </summary>
    internal class TileSummary
    {
        private string _name;
        private ZZBitmap _thumbBitmap;
        private ZZBitmap _quarterBitmap;
        private string _description;
        private string _sender;
        private DateTime _date;
        private string _message;
        private string _tileID;
        private string _key;
        private string _messageID;

        internal TileSummary()
        {
            
        }

        internal string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal ZZBitmap ThumbBitmap
        {
            get { return _thumbBitmap; }
            set { _thumbBitmap = value; }
        }

        internal ZZBitmap QuarterBitmap
        {
            get { return _quarterBitmap; }
            set { _quarterBitmap = value; }
        }

        internal string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        internal string Sender
        {
            get { return _sender; }
            set { _sender = value; }
        }

        internal DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }

        internal string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        internal string TileID
        {
            get { return _tileID; }
            set { _tileID = value; }
        }

        internal string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        internal string MessageID
        {
            get { return _messageID; }
            set { _messageID = value; }
        }
    }
}
