/*
 * Builds the zero-menu screens for one tile: a detail view and a grid view. The detail view shows
 * the tile's name, quarter image, sender and date, description, a Get button, and a Delete or Send
 * button. The grid view copies the 16 zoom-space thumbnails and puts a cancel slot in the middle
 * so the user can choose where to place the tile. Get either asks the owning ZeroMenuNode to show
 * the grid, when the tile has no mapping yet, or offers to download an update into the tile's
 * existing slot. Choosing a slot starts the nested TileDownloadHandler, which shows a loading tile
 * and, on success, records the slot with the tab control. If the download fails it restores the
 * previous tile or a broken tile. Keyboard input reaches both views through Move, where 0–3 mean
 * up, down, left and right, and the grid's LoadImages must run before its focus methods because it
 * fills the thumbnail array and sizes.
 */
using System;
using System.IO;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Diagnostics;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	/// <summary>
	/// Contains a tile's Zero Menu detail view.
	/// </summary>
    internal class ZeroMenuDetail : PNode
	{
		/// <summary>
		/// Used by the confirmation handlers below to push and pop views and to find zoom-space
		/// nodes.
		/// </summary>
		internal ValsaVioControl clientControl { get { return _clientControl; } }
		/// <summary>
		/// Passed on to the download handler, which records a successful download with it.
		/// </summary>
		protected TabControl tabControl { get { return _tabControl; } }

		/// <summary>
		/// Gap on each side of the horizontal centre between the two buttons; with a width of 240,
		/// Get's right edge is at 119 and the second button starts at 121.
		/// </summary>
		private const int BUTTON_SPACE			= 1;
        /// <summary>
        /// Band below the close button that holds the title; the upper canvas starts this far down
        /// plus a further 3 pixels.
        /// </summary>
        private const int TITLE_BAR_HEIGHT		= 20;
		private const int TITLE_VOFFSET			= 3;
		/// <summary>
		/// Distance kept between the bottom of the buttons and the bottom of the client control.
		/// </summary>
		private const int BUTTON_VOFFSET		= 3;
        /// <summary>
        /// Left offset for the sender/date line and the description inside the upper canvas.
        /// </summary>
        private const int SIDE_MARGIN			= 10;
        private const int TOP_MARGIN			= 10;
        /// <summary>
        /// Vertical gap between the image, the sender line and the description.
        /// </summary>
        private const int LINE_SPACING			= 10;

		/// <summary>
		/// Supplies the name, bitmaps, sender, date, description, tile ID and message ID used by
		/// layout and handlers.
		/// </summary>
		private TileSummary _tileSummary;
        /// <summary>
        /// Owning node; it draws rounded corners and switches between this view, the grid view and
        /// the tab control.
        /// </summary>
        private ZeroMenuNode _node;
		private Button _closeButton;
		private Canvas _upperCanvas;
		private Canvas _lowerCanvas;
		private Button _getButton;
		private Button _deleteButton;
		private Button _sendButton;
		private Canvas _backgroundCanvas;
		/// <summary>
		/// The six button bitmaps are static, so all instances share them; they are loaded once,
		/// when the first detail view is built.
		/// </summary>
		private static ZZBitmap _getFocusedBitmap;
		private static ZZBitmap _getRestBitmap;
		private static ZZBitmap _deleteFocusedBitmap;
		private static ZZBitmap _deleteRestBitmap;
		private static ZZBitmap _sendFocusedBitmap;
		private static ZZBitmap _sendRestBitmap;
        /// <summary>
        /// Last action button moved to with Move 2 or 3; Move 1 refocuses it after focus went up to
        /// the close button.
        /// </summary>
        private Button _prevButton;
		/// <summary>
		/// Its AllowItemDelete and AllowItemSend flags choose the second button, and its type
		/// chooses the button Move 3 focuses.
		/// </summary>
		private TabItem _tabItem;
        private ValsaVioControl _clientControl;
        private TabControl _tabControl;
		
		/// <summary>
		/// Initializes a new instance of the ZeroMenuDetail class
		/// </summary>
		/// <param name="tileSummary">the tile information</param>
		/// <param name="clientControl">the client control</param>
        /// <param name="tabControl">the tab control</param>
        /// <param name="closeButton">the close button at top left</param>
        internal ZeroMenuDetail(TileSummary tileSummary, ValsaVioControl clientControl, TabControl tabControl, ZeroMenuNode node, Button closeButton, TabItem tabItem)
		{
			// All fields are stored before InitUI runs, because layout reads the close button,
			// summary, node and tab item.
			_tileSummary = tileSummary;
			_clientControl = clientControl;
			_tabControl = tabControl;
            _node = node;
            _closeButton = closeButton;
			_tabItem = tabItem;
			
			// The whole node tree is built here, so the view is complete as soon as it is
			// constructed.
			InitUI(tileSummary);
		}
		
		private void InitUI(TileSummary tileSummary)
		{
			// Only the first bitmap is tested, since all six are loaded together in one try block.
			if (_getFocusedBitmap == null)
			{
				try
				{
					string path = "/UI/Common/";
					_getFocusedBitmap = ValsaVioControl.Store.BitmapItem(path + "zero-menu-get-focused");
					_getRestBitmap = ValsaVioControl.Store.BitmapItem(path + "zero-menu-get-rest");
					_deleteFocusedBitmap = ValsaVioControl.Store.BitmapItem(path + "zero-menu-delete-focused");
					_deleteRestBitmap = ValsaVioControl.Store.BitmapItem(path + "zero-menu-delete-rest");
					_sendFocusedBitmap = ValsaVioControl.Store.BitmapItem(path + "send-button-focused");
					_sendRestBitmap = ValsaVioControl.Store.BitmapItem(path + "send-button-rest");
				}
				catch (Exception except)
				{
					// Logs the tile key and rethrows, so a failed bitmap load makes the
					// constructor fail.
					LOG.INFO("Error loading from store folder " + tileSummary.Key);
					throw except;
				}
			}
			
			// Area below the close button; a 320-pixel client with a 20-pixel close button leaves
			// 300.
			int height = (int)(this.clientControl.Height - _closeButton.height);
			int width = this.clientControl.Width;
			
            _backgroundCanvas = new Canvas(null, "zero-menu-detail-bgnd-canvas", CanvasType._internal);
            _backgroundCanvas.setBounds(0, _closeButton.height, width, height);
			_backgroundCanvas.background = new Brush(Constants.BGND_COLOR);
			
			Text titleText = new Text();
			titleText.font = new Font("Segoe Condensed", 10f, System.Drawing.FontStyle.Regular);
			titleText.textColor = new Color(Constants.COLOR_WHITE);
			titleText.text = _tileSummary.Name;
			// Centres the title; with a width of 240 and a text width of 100, x is 70.
			int titleXpos = (width - (int)titleText.Width) / 2;
			titleText.SetOffset(titleXpos, TITLE_VOFFSET + _closeButton.height);
			_backgroundCanvas.AddChild(titleText);

			// The bottom strip is sized from the Get bitmap, and the upper canvas takes whatever
			// height is left.
			int imageH = _getRestBitmap.Height;
			// Upper height is the area minus the button image, the title band and two 3-pixel
			// gaps; with 300 and a 40-pixel image it is 300-40-3-20-3 = 234.
			int upperCanvasH = height - imageH - 3 - TITLE_BAR_HEIGHT - 3;
			// Starts below the close button, the title band and a 3-pixel gap; 20+20+3 = 43.
			int upperCanvasY = (int)_closeButton.height + TITLE_BAR_HEIGHT + 3;
			
            _upperCanvas = new Canvas(null, "zero-menu-detail-upper-canvas", CanvasType._internal);
            _upperCanvas.setBounds(0, upperCanvasY, width, upperCanvasH);
			_upperCanvas.background = new Brush(Constants.COLOR_WHITE);
			// The node adds rounded corners to the white upper canvas.
			_node.DrawRoundedCorners(_upperCanvas);

			ValsaVio.Client.Image image = new Image();
			// The image top is placed a tenth of the upper canvas height below that canvas's Y.
			float imageMargin = _upperCanvas.Height / 10;
			float imageVOffset = imageMargin + _upperCanvas.Y;

			// Without a quarter bitmap the image is not attached, but the text placement below
			// still reads this Image's height.
			if (tileSummary.QuarterBitmap != null)
			{
				image.ZZBitmap = tileSummary.QuarterBitmap;
				image.SetOffset((width - image.width) / 2, imageVOffset);
				_upperCanvas.AddChild(image);
			}
		
			_backgroundCanvas.AddChild(_upperCanvas);

			Text senderAndTimeText = new Text();
			Text descText = new Text();
			
			// Inbox Item
			if (_tileSummary.Sender != null)
			{
				// A non-null sender marks an inbox item; its line reuses the title font and is
				// centred across the width minus 20.
				senderAndTimeText.font = titleText.font;
	            senderAndTimeText.width = width - TITLE_BAR_HEIGHT;
				senderAndTimeText.textAlignment = TextAlignment.center;
				senderAndTimeText.textColor = new Color(Constants.RATING_MENU_INACTIVE_TEXT_COLOR);

				// Short date format follows the current culture; the text becomes "date | sender",
				// or just the sender if the date string is empty.
				String dateString = _tileSummary.Date.ToShortDateString();
				if (dateString != null && !dateString.Equals(""))
					senderAndTimeText.text = dateString + " | " + _tileSummary.Sender;
				else
					senderAndTimeText.text = _tileSummary.Sender;
			}
				
			// Wraps at the width minus 20; autoHeight lets the text grow to fit the description.
			descText.font = titleText.font;
			descText.width = width - TITLE_BAR_HEIGHT;
			descText.boundsMode = ValsaVio.Client.BoundsMode.autoHeight;
			descText.text = _tileSummary.Description;
				
			// Text stacks under the image: image top, plus image height, plus 10.
			float text1VOffset = imageVOffset + image.height + LINE_SPACING;

			// Setup Txt1
			senderAndTimeText.SetOffset(SIDE_MARGIN, text1VOffset);

			// Setup Txt2
			descText.SetOffset(SIDE_MARGIN, text1VOffset + senderAndTimeText.height + LINE_SPACING);

			// The sender text is positioned, and its height offsets the description, even when it
			// is not added.
			if (_tileSummary.Sender != null)
				_upperCanvas.AddChild(senderAndTimeText);

			_upperCanvas.AddChild(descText);

			// END -------------- Top Portion of the Tile ------------------------------

			// BEGIN ------------- Bottom Portion of the Tile ---------------------------
			
			int lowerCanvasY = upperCanvasY + upperCanvasH;
            // Placed directly under the upper canvas; its height is the button bitmap plus 6
            // pixels.
            _lowerCanvas = new Canvas(null, "zero-menu-detail-lower-canvas", CanvasType._internal);
            _lowerCanvas.setBounds(0, lowerCanvasY, width, _getRestBitmap.Height + 6);
			_lowerCanvas.background = new Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);
			
			// All three buttons are created and wired whatever the tab allows, so Move can focus
			// any of them.
			_getButton = new Button(ButtonType.simple, _getRestBitmap, _getFocusedBitmap, null);
			_deleteButton = new Button(ButtonType.simple, _deleteRestBitmap, _deleteFocusedBitmap, null);
			_sendButton = new Button(ButtonType.simple, _sendRestBitmap, _sendFocusedBitmap, null);
			
			// width is an int, so the halving truncates first; 241 gives 120.
			float width2 = width / 2;
			// Y comes from the full client height minus the button height minus 3.
			float buttonY = (this.clientControl.Height - _getButton.height) - BUTTON_VOFFSET;

			_getButton.onClick += new ClientEventHandler(_getButton_onClick);
			_deleteButton.onClick += new ClientEventHandler(_deleteButton_onClick);
			_sendButton.onClick += new ClientEventHandler(_sendButton_onClick);
			
			_lowerCanvas.AddChild(_getButton);

			// Inbox tabs
			if (_tabItem.AllowItemDelete)
			{
				// Delete wins when a tab allows both delete and send; Get sits left of centre and
				// the second button right of it.
				_getButton.SetOffset((width2 - _getButton.width) - BUTTON_SPACE, buttonY);
				_deleteButton.SetOffset(width2 + BUTTON_SPACE, buttonY);
				_lowerCanvas.AddChild(_deleteButton);
			}
			else if (_tabItem.AllowItemSend) // Add Tile tabs
			{
				_getButton.SetOffset((width2 - _getButton.width) - BUTTON_SPACE, buttonY);
				_sendButton.SetOffset(width2 + BUTTON_SPACE, buttonY);
				_lowerCanvas.AddChild(_sendButton);
			}
			else // zz Tabs
			{
				// With no second button, Get is centred on its own.
				_getButton.SetOffset(width2 - (_getButton.width / 2), buttonY);
			}

			_backgroundCanvas.AddChild(_lowerCanvas);
			// The background canvas, holding every other part, becomes the only child of this
			// node.
			AddChild(_backgroundCanvas);
		}
				
		internal void _sendButton_onClick(ClientEventArgs args)
		{
			// Passes the tile ID and the owning node to the control's ShowP2P.
			_clientControl.ShowP2P(_tileSummary.TileID, _node);
		}
        
		internal void _getButton_onClick(ClientEventArgs args)
		{
			// A missing mapping leaves position at -1; the tile is not placed yet, so the grid
			// view is shown to pick a slot.
			TileMapping tileMap = TileListMapping.GetTile(_tileSummary.TileID);
			int position = -1;
			if (tileMap != null)
			{
				position = tileMap.tilenumber;
			}
			
			if (position == -1)
			{
				_node.DisplayGridView(_tileSummary);
			}
			else
			{
				// The tile is already mapped, so the user is asked about an update; the answer
				// arrives in updateAcknowledged.
				MessageView messageView = new MessageView(_clientControl, "This tile is already in your zoom space. Would you like to download an update?", new MessageView.MessageAcknowledged(this.updateAcknowledged));
				messageView.AddButton(MessageView.ButtonTypes.Yes, false);
				messageView.AddButton(MessageView.ButtonTypes.No, true);
				_clientControl.PushView(messageView);
			}
		}

		internal void updateAcknowledged(object sender, MessageView.ButtonTypes button)
		{
			if (button == MessageView.ButtonTypes.Yes)
			{
                // On Yes the update goes into the slot the mapping already holds; this relies on
                // the mapping still existing since the dialog opened.
                String tileId = _tileSummary.TileID;

				TileMapping tileMap = TileListMapping.GetTile(_tileSummary.TileID);
                int tileNum = tileMap.tilenumber;

                // Both flags are false, so the message is not moved to deleted and the download is
                // not marked as from the gallery.
                ZeroMenuGrid.TileDownloadHandler tileDLHandler =
                    new ZeroMenuGrid.TileDownloadHandler(clientControl, tabControl, tileId, tileNum, _tileSummary.MessageID, false, false);
                tileDLHandler.StartDownload();
				_node.DisplayTabControl();
				clientControl.PopToZoomSpaceView();
				
				// A locked zone of 0 means none; if the tile's row is the locked zone, that zone
				// is activated again.
				int lockedZone = clientControl.GetLockedZoneNumber();
				
				if (lockedZone != 0)
				{
					int row, col;
					ClientUtil.GetPosFromTileNum(clientControl, tileNum, out row, out col);
					
					if (lockedZone == row)
					{
						clientControl.GetZoomSpaceNode(lockedZone).ActivateZone(new ClientEventArgs(lockedZone));
					}
				}
			}
			else
			{
				// On No the tab control is restored, the dialog popped and activities ended.
				_node.DisplayTabControl();
				clientControl.PopView();
				clientControl.TerminateActivities();
			}
		}

		internal void _deleteButton_onClick(ClientEventArgs args)
		{
			// Deletion needs confirmation; the answer arrives in deleteAcknowledged.
			MessageView messageView = new MessageView(clientControl, "Are you sure you want to delete this tile from your inbox?", new MessageView.MessageAcknowledged(this.deleteAcknowledged));
			messageView.AddButton(MessageView.ButtonTypes.Yes, false);
			messageView.AddButton(MessageView.ButtonTypes.No, true);
			clientControl.PushView(messageView);
		}

		internal void deleteAcknowledged(object sender, MessageView.ButtonTypes button)
		{
			// Only Yes deletes the message; either answer pops the dialog, ends activities and
			// returns to the tab control.
			if (button == MessageView.ButtonTypes.Yes)
				_node.tabControl.DeleteInboxMessage(_tileSummary.MessageID);
			
			clientControl.PopView();
			clientControl.TerminateActivities();
			_node.DisplayTabControl();
		}

		/// <summary>
		/// Direction 0 focuses the close button, 1 returns to the remembered button, 2 focuses Get,
		/// 3 focuses Send or Delete, and 4 triggers the second button's handler with null args.
		/// Direction 1 relies on _prevButton having been set by SetInitialFocus or by directions 2
		/// or 3.
		/// </summary>
		internal void Move(int direction)
		{
			switch (direction)
			{
			case 0:
				_closeButton.requestFocus();
				break;
			case 1:
                _prevButton.requestFocus();
				break;
			case 2:
				_getButton.requestFocus();
				_prevButton = _getButton;
				break;
			case 3:
				// The choice here depends on the tab's type, while the layout above depends on its
				// flags.
				if (_tabItem is AddTileTab)
				{
					_sendButton.requestFocus();
					_prevButton = _sendButton;
				}
				else
				{
					_deleteButton.requestFocus();
					_prevButton = _deleteButton;
				}
				break;
			case 4:
				// With neither flag set, direction 4 does nothing.
				if (_tabItem.AllowItemDelete)
					_deleteButton_onClick(null);
				else if (_tabItem.AllowItemSend)
					_sendButton_onClick(null);
				break;
			}
		}

		/// <summary>
		/// Focuses Get and remembers it, so a later Move 1 has a button to return to.
		/// </summary>
		internal void SetInitialFocus()
		{
			_getButton.requestFocus();
            _prevButton = _getButton;
		}
	} // end class ZeroMenuDetail
	
	/// <summary>
	/// Contains a tile's Zero Menu grid view.
	/// </summary>
	internal class ZeroMenuGrid : PNode
	{
		private TileSummary _tileSummary;
		private ZeroMenuNode _node;
		private Button _closeButton;
		private Canvas _backgroundCanvas;
		/// <summary>
		/// Seventeen slots: index 0 is the centre cancel button and 1–16 are the grid tiles by
		/// number.
		/// </summary>
		private Canvas[] _thumbnails;
		/// <summary>
		/// Focus row and column run 1–4; both are -1 while the centre cancel slot has focus.
		/// </summary>
		private int _focusRow;
		private int _focusCol;
		/// <summary>
		/// Built lazily in SetFocusRect and cleared by SetTile, so a new tile gets a new preview
		/// image.
		/// </summary>
		private Group _focusRect;
		private PClip _clipNode;
		private Image _image;
		private ZZBitmap _cancelBitmap;
		/// <summary>
		/// Side the centre was entered from: horizontal 2 or 3 for column 2 or 3, vertical 0 or 1
		/// for row 2 or 3.
		/// </summary>
		private int _hOutOfCenterDir;
		private int _vOutOfCenterDir;
		/// <summary>
		/// Top-left of the centred cancel slot, worked out in LoadImages.
		/// </summary>
		private float _centerX;
		private float _centerY;
		private int _thumbWidth;
		private int _thumbHeight;
		/// <summary>
		/// True until the first Move or click; Cancel_onClick ignores clicks while it is set.
		/// </summary>
		private bool _firstView;
		private bool _dlgOpen;
		private ValsaVioControl _clientControl;
		private TabControl _tabControl;

		internal ValsaVioControl clientControl { get { return _clientControl; } }
		protected TabControl tabControl { get { return _tabControl; } }
		
		internal ZeroMenuGrid(TileSummary tileSummary, ValsaVioControl clientControl, TabControl tabControl, ZeroMenuNode node, Button closeButton)
		{
			_tileSummary = tileSummary;
			_clientControl = clientControl;
			_tabControl = tabControl;
            _node = node;
            _closeButton = closeButton;
			
			InitUI();
		}
		
		private void InitUI()
		{
			// Uses the same background layout as the detail view; focus on this canvas means the
			// grid has keyboard focus.
			int height = (int)(this.clientControl.Height - _closeButton.Height);
			int width = this.clientControl.Width;

            _backgroundCanvas = new Canvas(null, "zero-menu-detail-bgnd-canvas", CanvasType._internal);
            _backgroundCanvas.setBounds(0, _closeButton.Height, width, height);
			_backgroundCanvas.background = new Brush(Constants.BGND_COLOR);
			_backgroundCanvas.focusable = true;
            _firstView = true;
			_dlgOpen = false;
			AddChild(_backgroundCanvas);
		}
		
		/// <summary>
		/// Resets per-tile state so the node can be reused without rebuilding; thumbnails come from
		/// LoadImages.
		/// </summary>
		internal void SetTile(TileSummary tile)
		{
			_tileSummary = tile;
			_focusRect = null;
			_firstView = true;
			_dlgOpen = false;
		}

		internal void LoadImages()
		{
			// Each call makes a new array, but thumbnails are added to the background again, so
			// UnloadImages should come first.
			_thumbnails = new Canvas[17];
			_thumbWidth = clientControl.ThumbCanvasWidth;
			_thumbHeight = clientControl.ThumbCanvasHeight;
			
			float titleBarHeight = _closeButton.Height;
			int tileNum = 1;
						
			// Tile numbers run row-major from 1 to 16; row 2, column 3 is tile 7.
			for (int row = 1; row <= 4; row++)
			{
				for (int col = 1; col <= 4; col++)
				{
					Button thumb = null;
					
					// Copies the live tile's thumbnail: an image becomes a bitmap button, and text
					// becomes a new canvas copying its background, font, colour, text and offset.
					Tile soloTile = clientControl.GetTile(tileNum);
					Canvas oldThumbnail = soloTile.thumbCanvas;
					Drawable child = oldThumbnail.firstChild;
						
					if (child is Image)
					{
						ZZBitmap bitmap = (child as Image).ZZBitmap;
						thumb = new Button(ButtonType.simple, bitmap, bitmap, null);
					}
					else if (child is Text)
					{
						Canvas newThumbnail = new Canvas(null, "zero-menu-detail-grid-" + tileNum.ToString(), CanvasType._internal);
                        newThumbnail.Width = _thumbWidth;
                        newThumbnail.Height = _thumbHeight;

						newThumbnail.background = oldThumbnail.background;
						
						Text oldThumbnailText = child as Text;
						Text thumbnailText = new Text();

						thumbnailText.font = oldThumbnailText.font;
						thumbnailText.textColor = oldThumbnailText.textColor;
						thumbnailText.text = oldThumbnailText.text;
						
						thumbnailText.SetOffset(oldThumbnailText.X, oldThumbnailText.Y);
						newThumbnail.AddChild(thumbnailText);
						thumb = new Button(ButtonType.simple);
						thumb.AddChild(newThumbnail);
					}
					else // Load the broken tile thumbnail
					{
						// Any other first child gets the broken-tile thumbnail.
						ZZBitmap brokenTileBitmap = ValsaVio.Client.ValsaVioControl.Store.BitmapItem("tiles/_BrokenTile/thumbtileimage");
						thumb = new Button(ButtonType.simple, brokenTileBitmap, brokenTileBitmap, null);
					}
						
					// The id holds the tile number, which Button_onClick parses back.
					thumb.id = tileNum.ToString();
					thumb.onClick += new ClientEventHandler(this.Button_onClick);

					PClip clippedThumb = new PClip();
                    // The clip is one pixel wider than the thumbnail.
                    clippedThumb.Width = _thumbWidth + 1;
                    clippedThumb.Height = _thumbHeight;
					clippedThumb.AddChild(thumb);
					// A click on the clip is forwarded as a click on its single child button.
					clippedThumb.Click += new PInputEventHandler(ClipNode_Click);

					_thumbnails[tileNum] = new Canvas(null, null, CanvasType.thumb);
                    _thumbnails[tileNum].Width = _thumbWidth;
                    _thumbnails[tileNum].Height = _thumbHeight;
						
					float x, y;
					// Positions come from ClientUtil, the same helper used to place the focus
					// rectangle.
					ClientUtil.GetThumbImagePos(tileNum, titleBarHeight, clientControl, out x, out y);
					_thumbnails[tileNum].SetOffset(x, y);
					_thumbnails[tileNum].AddChild(clippedThumb);
					_backgroundCanvas.AddChild(_thumbnails[tileNum]);
						
					tileNum++;
				}
				
				// Bars and borders are added after each row; only the 320x240 resolution uses an
				// 8-pixel adjustment.
				float borderAdj = 0;
				if (clientControl.ScreenResolution == ValsaVioControl.ScreenResolutions.SR320x240)
				    borderAdj = 8;

				ClientUtil.AddThumbGridBars(_backgroundCanvas, row, borderAdj, titleBarHeight, clientControl);
				ClientUtil.AddThumbGridBorders(_backgroundCanvas, row, borderAdj, titleBarHeight, clientControl);
			}
			
			System.Drawing.Size size = clientControl.ScreenDim;
			float height = size.Height - titleBarHeight;
			
            // Centre x is floor((screen width - thumb width) / 2), so 320 and 76 give 122. Centre
            // y is floor((area height - thumb height) / 2 + title height), so 220, 57 and 20 give
            // 101.
            _centerX = (float)Math.Floor(((float)size.Width - (float)clientControl.ThumbCanvasWidth) / 2);
			_centerY = (float)Math.Floor((((float)height - (float)clientControl.ThumbCanvasHeight) / 2 + titleBarHeight));
			
			// Create the cancel button to go in thumbnail 0 position.
			string resPath = "/UI/Common/";
			// The cancel slot sits in the middle over the 2x2 block at rows 2–3 and columns 2–3,
			// which keyboard moves treat as the centre.
			_cancelBitmap = ValsaVioControl.Store.BitmapItem(resPath + "Cancel-Rest");
			Button cancel = new Button(ButtonType.simple, _cancelBitmap, _cancelBitmap, null);
			
			cancel.onClick += new ClientEventHandler(this.Cancel_onClick);

			PClip clippedCancel = new PClip();
            clippedCancel.Width = _thumbWidth;
            clippedCancel.Height = _thumbHeight;
			clippedCancel.AddChild(cancel);
				
			_thumbnails[0] = new Canvas(null, null, CanvasType.thumb);
            _thumbnails[0].Width = _thumbWidth;
            _thumbnails[0].Height = _thumbHeight;
			_thumbnails[0].SetOffset(_centerX, _centerY);
			_thumbnails[0].AddChild(clippedCancel);
			_backgroundCanvas.AddChild(_thumbnails[0]);
		}
		
		/// <summary>
		/// Forwards only when the clip holds exactly one child, which becomes the event sender.
		/// </summary>
		private void ClipNode_Click(object sender, GARREREN.LORRILIO.PocketPiccolo.Events.PInputEventArgs e)
		{
			PClip clipNode = sender as PClip;
			if (clipNode != null)
			{
				if (clipNode.ChildrenCount == 1)
				{
					ClientEventArgs args = new ClientEventArgs(clipNode.GetChild(0));
					this.Button_onClick(args);
				}
			}
		}
		
		/// <summary>
		/// Turns the clicked id into a row and column, focuses the grid, draws the highlight, then
		/// selects the tile, passing whether the gallery tab is current.
		/// </summary>
		private void Button_onClick(ClientEventArgs args)
		{
			_firstView = false;
			int pos = int.Parse((args.sender as Button).id);
			GetPosition(pos, out _focusRow, out _focusCol);
			_backgroundCanvas.requestFocus();
			SetFocusRect();
			
            SelectTile(_node.IsGalleryCurrTab);
		}

		/// <summary>
		/// Handles the 'cancel' button click event.
		/// Returns control as if the use never clicked on the thumb nail (i.e. closes th grid view).
		/// </summary>
		private void Cancel_onClick(ClientEventArgs args)
		{
			// Closes the grid by clicking the close button, but only after a move or click has
			// happened.
			if (!_firstView)
			{
				_closeButton.doClick();
			}
		}
	
		internal void UnloadImages()
		{
			// Removes every child, including thumbnails and the highlight; LoadImages must run
			// again before use.
			_backgroundCanvas.removeAllChildren();
		}

		private void SetFocusRect()
		{
			// Nothing is drawn unless the grid canvas has keyboard focus.
			if (_backgroundCanvas.hasFocus)
			{
				float x, y;
				
				if (_focusRow == -1)
				{
					x = _centerX;
					y = _centerY;
				}
				else
				{
					int tileNum = GetTileNum();
					ClientUtil.GetThumbImagePos(tileNum, _closeButton.Height, clientControl, out x, out y);
				}
					
				if (_focusRect == null)
				{
					// The clip reaches 8 pixels past the thumbnail on each side and holds the
					// selected tile's own thumbnail plus highlight paths, so the highlight
					// previews the tile in the focused slot.
					_clipNode = new PClip();
                    _clipNode.SetBounds(-8, -8, _thumbWidth + 16, _thumbHeight + 16);
						
					this._image = new Image(_tileSummary.ThumbBitmap);
					_clipNode.AddChild(_image);

                    System.Drawing.RectangleF bounds = new System.Drawing.RectangleF
                        (0, 0, _thumbWidth, _thumbHeight);
                    Path[] focusNodes = ClientUtil.CreateGridHighlight(bounds);
                    foreach (Path p in focusNodes)
                        _clipNode.AddChild(p);

					_focusRect = new Group();
					_focusRect.AddChild(_clipNode);
				}
					
				_focusRect.SetOffset(x, y);
					
				// Re-added only when detached, for example after moving up to the close button
				// removed it.
				if (_focusRect.Parent == null)
					_backgroundCanvas.AddChild(_focusRect);
			}
		}

		private int GetTileNum()
		{
			if (_focusRow == -1)
				return 0;

			// Row-major numbering, so row 3, column 2 is 10; the centre (-1) maps to 0, the cancel
			// slot.
			return (_focusRow - 1) * 4 + _focusCol;
		}

		private void GetPosition(int pos, out int row, out int col)
		{
            // Inverse of GetTileNum: position 10 gives row 3, column 2.
            row = ((pos - 1) / 4) + 1;
            col = ((pos - 1) % 4) + 1;
	    }

		/// <summary>
		/// Direction 0 moves up, 1 down, 2 left and 3 right; from the centre, any direction exits
		/// through MoveOutOfCenter.
		/// </summary>
		internal void Move(int direction)
		{
			_firstView = false;
			
			if (_focusRow == -1)
			{
				MoveOutOfCenter(direction);
			}
			else
			{
				switch (direction)
				{
					case 0:
						if (_backgroundCanvas.hasFocus)
						{
							// Moving up from row 1 leaves the grid: the highlight is removed and
							// the close button takes focus.
							if (_focusRow == 1)
							{
								_backgroundCanvas.RemoveChild(_focusRect);
								_closeButton.requestFocus();
							}
							else
							{
								// Up from row 3 in the middle columns enters the centre rather
								// than row 2.
								if (_focusRow == 3 && (_focusCol == 2 || _focusCol == 3))
									MoveIntoCenter(direction);
								else
									_focusRow--;
							}
						}
						break;
					case 1:
						// Down from the close button returns to the last grid cell and re-attaches
						// the highlight.
						if (_closeButton.hasFocus)
						{
							_backgroundCanvas.requestFocus();
							_backgroundCanvas.AddChild(_focusRect);
						}
						else
						{
							// Down from row 2 in the middle columns enters the centre; row 4 is
							// the floor.
							if (_focusRow == 2 && (_focusCol == 2 || _focusCol == 3))
								MoveIntoCenter(direction);
							else if (_focusRow < 4)
								_focusRow++;
						}
						break;
					case 2:
						if (_backgroundCanvas.hasFocus)
						{
							// Left from column 3 in the middle rows enters the centre; column 1 is
							// the edge.
							if (_focusCol == 3 && (_focusRow == 2 || _focusRow == 3))
								MoveIntoCenter(direction);
							else if (_focusCol > 1)
								_focusCol--;
						}
						break;
					case 3:
						if (_backgroundCanvas.hasFocus)
						{
							// Right from column 2 in the middle rows enters the centre; column 4
							// is the edge.
							if (_focusCol == 2 && (_focusRow == 2 || _focusRow == 3))
								MoveIntoCenter(direction);
							else if (_focusCol < 4)
								_focusCol++;
						}
						break;
				}
			}
			
			SetFocusRect();
			// Keeps the cancel slot above the thumbnails it overlaps after the highlight moves.
			_thumbnails[0].MoveToFront();
		}

		internal void MoveIntoCenter(int direction)
		{
			// Records the entry side, so leaving the centre lands on the same side: column 3 sets
			// horizontal to 3 and row 3 sets vertical to 1.
			_hOutOfCenterDir = 2;
			_vOutOfCenterDir = 0;

			if (_focusRow == 3)
				_vOutOfCenterDir = 1;
			if (_focusCol == 3)
				_hOutOfCenterDir = 3;
				
			_focusRow = -1;
			_focusCol = -1;
		}
		
		internal void MoveOutOfCenter(int direction)
		{
			// Up lands in row 2, down in row 3, left in column 2 and right in column 3; the other
			// coordinate comes from the recorded side. Entering from row 3, column 3 and then
			// pressing left gives row 3, column 2.
			switch (direction)
			{
			case 0:
				_focusRow = 2;
				_focusCol = 2;
				if (_hOutOfCenterDir == 3)
					_focusCol = 3;
				break;
			case 1:
				_focusRow = 3;
				_focusCol = 2;
				if (_hOutOfCenterDir == 3)
					_focusCol = 3;

				break;
			case 2:
				_focusRow = 2;
				_focusCol = 2;
				if (_vOutOfCenterDir == 1)
					_focusRow = 3;
				break;
			case 3:
				_focusRow = 2;
				_focusCol = 3;
				if (_vOutOfCenterDir == 1)
					_focusRow = 3;
				break;
			}
		}

		/// <summary>
		/// Focus starts on the centre cancel slot.
		/// </summary>
		internal void SetInitialFocus()
		{
			_backgroundCanvas.requestFocus();

			_focusRow = -1;
			_focusCol = -1;
			SetFocusRect();
        }
		
		/// <summary>
		/// Used when the call does not come from the gallery.
		/// </summary>
		internal void SelectTile()
		{
            SelectTile(false);
		}
		
        internal void SelectTile(bool fromGallery)
        {
            String tileId = _tileSummary.TileID;

			// Number 0 is the centre cancel slot, which closes the grid instead of downloading.
			int tileNum = GetTileNum();

			if (tileNum == 0) // Cancel button clicked
			{
				Cancel_onClick(null);
			}
			else
			{
				// true asks the tab control to move the message to deleted once the download
				// succeeds.
				TileDownloadHandler tileDLHandler =
				    new TileDownloadHandler(clientControl, tabControl, tileId, tileNum, _tileSummary.MessageID, true, fromGallery);
                tileDLHandler.StartDownload();

				// After the download starts, the highlight is removed and the view returns to the
				// tab control and zoom space; a locked zone on the tile's row is activated again.
				_backgroundCanvas.RemoveChild(_focusRect);
				_node.DisplayTabControl();
				clientControl.PopToZoomSpaceView();
				
				int lockedZone = clientControl.GetLockedZoneNumber();
				
				if (lockedZone != 0)
				{
					int row, col;
					ClientUtil.GetPosFromTileNum(clientControl, tileNum, out row, out col);
					
					if (lockedZone == row)
					{
						clientControl.GetZoomSpaceNode(lockedZone).ActivateZone(new ClientEventArgs(lockedZone));
					}
				}
			}
		}

		/// <summary>
		/// Handles downloads from the Zero Menu.
		/// </summary>
        internal class TileDownloadHandler : ValsaVioControl.TileDownloadHandler
		{
		    /// <summary>
		    /// Message whose tile is downloaded; given to the tab control on success.
		    /// </summary>
		    private String _messageId;
            private bool _moveToDeleted;
            private TabControl _tabControl;
            protected String _oldTileId;

			private bool _fromGallery = false;

            internal TileDownloadHandler(ValsaVioControl clientControl, TabControl tabControl, String tileId, int tileNum, String messageId, bool delete, bool fromGallery)
				: base(clientControl, tileId, tileNum)
			{
                _messageId = messageId;
		        _moveToDeleted = delete;
		        _tabControl = tabControl;
				_fromGallery = fromGallery;
                // The previous tile ID is captured before the download replaces the slot; it is
                // used to restore that tile or remove its files.
                _oldTileId = TileListMapping.GetTile(_tileNum).id;
			}

			/// <summary>
			/// Shows a loading state tile in the slot while downloading; failures here are only
			/// logged.
			/// </summary>
			protected override void PreprocessDownload()
			{
				try
				{
					Tile loadingTile = new StateTile(_clientControl, _tileId, StateTile.Type.Loading);
					_clientControl.AddTile(loadingTile, _tileNum);
					loadingTile.Initialize();
				}
				catch (Exception e)
				{
					LOG.WARN(e, "Error adding tile " + StateTile.Type.Loading + ": " + e.Message);
				}
			}


            /// <summary>
            /// On success the tab control records the message, slot and delete flag; on failure the
            /// old tile is restored. The success value is returned unchanged.
            /// </summary>
            protected override bool PostprocessDownload(bool success)
			{
				if (success)
					_tabControl.AddTileToZoomspaceList(_messageId, _tileNum, _moveToDeleted);
				else
					Recover();

				return success;
			}

			/// <summary>
			/// A failed install restores the old tile; a successful one removes the old tile's
			/// folder.
			/// </summary>
			protected override void PostprocessInstall(bool installed)
			{
				if (!installed) // installation failed
					Recover();
				else
				{
					RemoveTileFolder();
				}
			}

			/// <summary>
			/// Reloads the previous tile into the slot; if that returns false or throws, a broken
			/// state tile is shown. An error message is shown in both cases.
			/// </summary>
			private void Recover()
			{
				bool recovered = false;

				try
				{
					recovered = _clientControl.LoadTile(_oldTileId, _tileNum, -1);
				}
				catch (Exception e)
				{
					LOG.WARN(e, "Error adding tile " + _tileId + ": " + e.Message);
				}

				if (!recovered)
				{
					try
					{
						Tile brokenTile = new StateTile(_clientControl, _tileId, StateTile.Type.Broken);
						_clientControl.AddTile(brokenTile, _tileNum);
						brokenTile.Initialize();
					}
					catch (Exception e)
					{
					    LOG.WARN(e, "Error adding tile _Error: " + e.Message);
					}
				}

				MessageView messageView = new MessageView(_clientControl, "There was a problem installing this Tile", null);
				messageView.AddButton(MessageView.ButtonTypes.Ok, true);
				_clientControl.PushView(messageView);
			}

			private void RemoveTileFolder()
			{
				// If we are trying to install the same portal, then we don't need to remove the files
				// because we will then be overwriting the existing ones we need.
				if (_tileId == _oldTileId)
					return;
				// Placeholder IDs are skipped, so no folder is deleted for them.
				if (_oldTileId == "_NoTile" || _oldTileId == "_LoadingTile" || _oldTileId == "_BrokenTile" || _oldTileId == "_RemovedTile")
					return;
				
				// Path is root\tiles\oldId, joined with backslashes.
				String basePath	= string.Format("{0}\\{1}\\", ClientStore.RootStorePath, "tiles");

				basePath += _oldTileId;

				try
				{
					// Deletes the folder recursively; a missing folder is ignored and any other
					// error is only logged.
					System.IO.Directory.Delete(basePath, true);
				}
				catch (System.IO.DirectoryNotFoundException)
				{}
				catch (Exception e)
				{
					LOG.INFO("[TileDownlaod] Unable to clean out existing Tile data for " + _tileId + "(" + e.Message + ")");
				}
			}
		}
	} // end class ZeroMenuGrid
	
} // end namespace
