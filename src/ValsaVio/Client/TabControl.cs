using System;
using System.Collections;
using System.Drawing;

using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Diagnostics;


namespace ValsaVio.Client
{
	/// <summary>
	/// Summary description for TabControl.
	/// </summary>
	internal class TabControl : Drawable
	{
		internal const int HELP_TAB = 0;
		internal const int ADD_TILE_TAB = 1;
		internal const int INBOX_TAB = 2;
		internal const int DELETED_TAB = 3;
		internal const int EXIT_TAB = 4;


		private const int TABS = 5;
        private const int CENTER_MOVING_RIGHT = 0;
        private const int CENTER_MOVING_LEFT = 3;

        /// <summary>
        /// Used to determine whether the inbox_data processing is complete or not
        /// </summary>
        private const int INBOX_DATA_ITEM_COUNT = 14;

		private ZeroMenuNode _node;
		private Button		_closeButton;
		private int			_availableHeight;

		private Canvas		_currentUpperCanvas;
		private Canvas		_currentLowerCanvas;

		// current selected tab
		private TabItem[]	_tabItems = new TabItem[TABS]; 
		private int			_currentIndex = ADD_TILE_TAB;

		private Canvas		_searchCanvas = null;
	
		private int			_centerPosition;
		private int			_centerTabPosition;

		private PClip		_fullClipNode;
		private PClip		_centerClipNode;

		private Image		_whiteText;
        private Image _blackText;
		private Image		_centerTab;

		private static ZZBitmap		_centerTabBitmap;
		private static ZZBitmap		_whiteTextBitmap;
        private static ZZBitmap _blackTextBitmap;


		private static readonly char[] DATE_DELIMITERS = new char[] { '-', ':', 'T' };


		//old hard coded positions														      Help  AddT Inbox Delet  Exit
		private static readonly int[,] _animationOffsets = new int[,] { /* centerTab moving right */ {379, 431, 488, 379, 324, 255}, 
																		/* centerTab moving left  */ {431, 488, 546, 431, 379, 324},
																		/* centerTab is help tab  */ {197, 255, 324, 488, 431, 379}, 
																		/* centerTab is AddT tab  */ {255, 324, 379, 255, 197, 142},
																		/* centerTab is Inbox tab */ {324, 379, 431, 324, 255, 197}
																	  };

		private static readonly int[] _blackTextOffsets = new int[] {108, 105, 105, 104, 106};
		private ValsaVioControl _clientControl;

		internal ValsaVioControl clientControl { get { return _clientControl; } } 

		internal int CurrentIndex { get { return _currentIndex; } }



		internal TabControl(ValsaVioControl clientControl, ZeroMenuNode node, Button closeButton)
		{
			_clientControl = clientControl;
			_node = node;
			_closeButton = closeButton;

			focusable = true;


			LoadUI();

		}

		internal void LoadUI()
		{
			string path;
            // The bitmaps are static and loaded once for all instances; a failure is logged and
            // rethrown, so construction fails.
            if (_centerTabBitmap == null)
            {
                path = "/UI/Common/";
                try
                {
                    _centerTabBitmap = ValsaVioControl.Store.BitmapItem(path + "Zero-Menu-Tab-Center");
                    _whiteTextBitmap = ValsaVioControl.Store.BitmapItem(path + "Zero-Menu-Tab-White_Text");
                    _blackTextBitmap = ValsaVioControl.Store.BitmapItem(path + "Zero-Menu-Tab-Black_Text");
                }
                catch (Exception e)
                {
                    LOG.INFO("Error loading from store folder " + path);
                    throw e;
                }
            }

			// the start position of tab tray
			int tabYPosition = (int)(_closeButton.height + _centerTabBitmap.Height);

			// This is the height below the close button and the tab bar, and it is passed to every
			// tab. AnimationOffset returns the same value.
			_availableHeight = (int)(clientControl.Height - tabYPosition);

			// Each tab is put in the slot that matches its *_TAB constant, because lookups use
			// those constants as array indices.
			_tabItems[4] = new ExitTab(tabYPosition, _availableHeight, clientControl, _node, _closeButton, this);
			_tabItems[0] = new HelpTab(tabYPosition, _availableHeight, clientControl, _node, _closeButton, this);
			_tabItems[2] = new InboxTab(tabYPosition, _availableHeight, clientControl, _node, _closeButton, this);
			_tabItems[3] = new DeletedTab(tabYPosition, _availableHeight, clientControl, _node, _closeButton, this);
			_tabItems[1] = new AddTileTab(tabYPosition, _availableHeight, clientControl, _node, _closeButton, this);


			BuildTabGraph();
			// don't want to display really the first tab, since it doesn't have focus to define a inicial position of the metadata graph id
			//this has be defined after _availableHeight calculations of each tab
			DisplayTabContent(_currentIndex);

			// move tab bar to position
			_blackText.SetOffset(_centerPosition - _animationOffsets[_currentIndex, 0] + _blackTextOffsets[_currentIndex] - _centerTabPosition, 0);
			// The white text is placed so that the current tab's label sits under the center tab.
			// The black text also adds that tab's entry from _blackTextOffsets and subtracts
			// _centerTabPosition, because it is a child of _centerTab and so uses its coordinates.
			_whiteText.SetOffset(_centerPosition - _animationOffsets[_currentIndex, 0], 0);

			// reset scroll position for the focused tile list
			_tabItems[_currentIndex].ResetScrollPosition();
			// set it to current state
			_tabItems[_currentIndex].AddScrollbars();
			_tabItems[_currentIndex].OnFocusGained();
		
			// this _node is not visible since it has no visible bounds but it has children that are
			Bounds = UnionOfChildrenBounds;
		}

        internal void FinishLoadingUI()
        {
            // we do this here because of the recursive call which makes everything 
            // blow up. Let's do this with some care later.
            clientControl.ZeroMenuTabControl = this;
            foreach (TabItem tabItem in _tabItems)
            {
                tabItem.FinishLoadingUI();
            }

            LoadTileListTab(INBOX_TAB, "conversations/inbox-list");
            LoadTileListTab(DELETED_TAB, "conversations/deleted-list");
            _tabItems[_currentIndex].SetInitialFocus();


            if (_tabItems[_currentIndex].IsTileListTab)
            {
                TileListCanvas t = (TileListCanvas)_tabItems[_currentIndex].ScrollingCanvas;
                t.AddCenterRect();
                t.SetMessageText();
            }
            clientControl.InboxService.HighSpeedMode = true;
        }

		internal void ReloadInbox()
		{
			LoadList(INBOX_TAB, "conversations/inbox-list");
			LoadList(DELETED_TAB, "conversations/deleted-list");
		}

		private void LoadList(int tabIndex, string tag)
		{
			// this call resets the scroll position
			LoadTileListTab(tabIndex, tag);

			// if the list is empty, see if there is a message to show
			TileListCanvas list = _tabItems[_currentIndex].ScrollingCanvas as TileListCanvas;
			if (list != null)
			{
				if (list.Tiles.Count > 0)
				{
					// load the center rect bounds
					list.AddCenterRect();
					list.SetMessageText();
				}
				else
				{
					list.RemoveCenterRect();
					list.AddEmptyListMsg();
					list.HideMessageText();
				}
			}
		}

		internal Canvas getUpperCanvas()
		{
			return _currentUpperCanvas;
		}

		private void BuildTabGraph()
		{
			// starting y coordinate of the tray
			int tabYCoordinate = (int)_closeButton.height;

			// the contents of the clipped tab graph will be offset by the the starting y coordinate of the tray

			//
			// clip for the white text tab graph
			//
			_fullClipNode = new PClip();
			// The clip is one pixel wider and taller than the area so that the edge columns and
			// rows are not cut off.
			_fullClipNode.SetBounds(0, 0, clientControl.Width + 1, _centerTabBitmap.Height + 1);
			_fullClipNode.SetOffset(0, tabYCoordinate);

			// white text tab graph
			_whiteText = new Image(_whiteTextBitmap);
			_whiteText.SetBounds(0, 0, _whiteTextBitmap.Width, _whiteTextBitmap.Height);
			_whiteText.SetOffset(0, 0);

			// put the white text graph in _node clip
			_fullClipNode.AddChild(_whiteText);


			// add clipped tab to the overall _node
			// this is added at an offset so that the centertab meets the exit button without overlapping
			AddChild(_fullClipNode);

			//
			// clip nodes for the black text tab graph
			//

			_centerTabPosition = (clientControl.Width - _centerTabBitmap.Width) / 2;
			// For example, a width of 240 gives a center of 120. A center tab 100 wide would then
			// sit at (240 - 100) / 2 = 70.
			_centerPosition = clientControl.Width / 2;


			// white center tab
			_centerTab = new Image(_centerTabBitmap);
			_centerTab.setBounds(0, 0, _centerTabBitmap.Width, _centerTabBitmap.Height);
			_centerTab.SetOffset(_centerTabPosition, tabYCoordinate);


			
			// clip
			_centerClipNode = new PClip();
			_centerClipNode.SetBounds(0, 0, _centerTabBitmap.Width, _centerTabBitmap.Height);
			_centerClipNode.SetOffset(0, 0);

			
			// black tab graph

			_blackText = new Image(_blackTextBitmap);
			_blackText.SetBounds(0, 0, _blackTextBitmap.Width, _blackTextBitmap.Height);
			_blackText.SetOffset(0, 0);
            _blackText.setTransparentIndex(0, 0xA);


			// put the black text graph in _node clip
			_centerClipNode.AddChild(_blackText);

			// add clip
			_centerTab.AddChild(_centerClipNode);
			AddChild(_centerTab);
		}

		internal int AnimationOffset
		{
			get { return _availableHeight; }
		}

		/// <summary>
		/// Direction codes: 0 is up, 1 is down, 2 is left and 3 is right. Any other value is
		/// ignored.
		/// </summary>
		internal void Move(int direction)
		{
			switch (direction)
			{
                case 2:
					MoveLeft(1);
					break;

				case 3:
					MoveRight(1);
					break;

                case 0:
					MoveUp();
					break;

                case 1:
					MoveDown();
					break;
			}
		}

		internal void MoveToTab(int tab)
		{
			switch (tab)
			{
                case HELP_TAB:
                case ADD_TILE_TAB:
                case INBOX_TAB:
                case DELETED_TAB:
                case EXIT_TAB:
                    int _prevIndex = _currentIndex;
                    _currentIndex = tab;
                    DisplayTabContent(_currentIndex);
                    // there no tab redraw here because we are jumping to tab, it will require a complete redraw anyway

                    switch (_prevIndex)
                    {
                        case HELP_TAB:
                            MoveTabBar(CENTER_MOVING_RIGHT, 1, HELP_TAB);
                            break;

                        case INBOX_TAB:
                            MoveTabBar(CENTER_MOVING_LEFT, 1, INBOX_TAB);
                            break;

                        // From Deleted the jump back to AddTile is two steps left, so the bar is
                        // moved from Deleted and then again from Inbox, the tab it passes through.
                        case DELETED_TAB:
                            MoveTabBar(CENTER_MOVING_LEFT, 1, DELETED_TAB);
                            MoveTabBar(CENTER_MOVING_LEFT, 1, INBOX_TAB);
                            break;

                        // From Exit the bar wraps right past Help to AddTile, so both single steps
                        // are applied in order.
                        case EXIT_TAB:
                            MoveTabBar(CENTER_MOVING_RIGHT, 1, EXIT_TAB);
                            MoveTabBar(CENTER_MOVING_RIGHT, 1, HELP_TAB);
                            break;
                    }
                    break;
            }
        }

        internal void MoveLeft(int steps) 
        {
             // The tab gets the key first. The bar only moves when the tab's own MoveLeft returns
             // false, meaning it did not use the key.
             if(!_tabItems[_currentIndex].MoveLeft())
			{
                int _prevIndex = _currentIndex;
				// this _currentIndex will now point to the TabItem being slided in
				_currentIndex--;
				// Moving left from Help (0) wraps around to Exit (TABS - 1).
				if (_currentIndex < 0) _currentIndex = TABS-1;
				DisplayTabContent(_currentIndex);
                AnimateTabBar(CENTER_MOVING_LEFT, steps, _prevIndex);
			}
        }

        internal void MoveRight(int steps)
        {
            if (!_tabItems[_currentIndex].MoveRight())
            {
                int _prevIndex = _currentIndex;
                _currentIndex++;
                // Moving right from Exit wraps around to Help.
                if (_currentIndex >= TABS) _currentIndex = 0;
                DisplayTabContent(_currentIndex);
                AnimateTabBar(CENTER_MOVING_RIGHT, steps, _prevIndex);
            }
        }

        internal bool MoveUp() { return _tabItems[_currentIndex].MoveUp(); }
        internal bool MoveDown() { return _tabItems[_currentIndex].MoveDown(); }

        /// <summary>
        /// Sets the tab bar straight to the end position of one step, with no animation, and swaps
        /// focus, scrollbars and the center rect from prevIndex to _currentIndex. MoveToTab chains
        /// two calls for a jump of two tabs.
        /// </summary>
        void MoveTabBar(int centerIndex, int steps, int prevIndex)
        {
            int x1, x2;
            // The row is the tab being left and the column is centerIndex + steps; with steps of 1
            // this reads column 1 when moving right and column 4 when moving left, which are the
            // end positions AnimateTabBar would have reached.
            x1 = _centerPosition - _animationOffsets[prevIndex, centerIndex + steps];
            x2 = _centerPosition - _animationOffsets[prevIndex, centerIndex + steps] + _blackTextOffsets[_currentIndex] - _centerTabPosition;

            // tell the tray to move
            _whiteText.SetOffset(x1, 0);
            _blackText.SetOffset(x2, 0);

            _tabItems[prevIndex].RemoveScrollbars();
            _tabItems[prevIndex].OnFocusLost();

            if (_tabItems[prevIndex].IsTileListTab)
            {
                ((TileListCanvas)_tabItems[prevIndex].ScrollingCanvas).RemoveCenterRect();
                ((TileListCanvas)_tabItems[prevIndex].ScrollingCanvas).HideMessageText();
            }

            _tabItems[_currentIndex].ResetScrollPosition();
            _tabItems[_currentIndex].OnFocusGained();
            _tabItems[_currentIndex].ScrollingCanvas.ClearCachedRepresentation();
            _tabItems[_currentIndex].AddScrollbars();

            if (_tabItems[_currentIndex].IsTileListTab)
            {
                ((TileListCanvas)_tabItems[_currentIndex].ScrollingCanvas).AddCenterRect();
                ((TileListCanvas)_tabItems[_currentIndex].ScrollingCanvas).SetMessageText();
            }
            _tabItems[_currentIndex].SetInitialFocus();
        }

		void AnimateTabBar(int centerIndex, int steps, int prevIndex) 
		{
			// InTransition stays true until TabAnimationFinished clears it, so key handling
			// elsewhere can ignore input while the bar is sliding.
			clientControl.InTransition = true;

            // prevPos and newPos are read but not used; the same table lookups are repeated below
            // for p1 and x1.
            int prevPos = _animationOffsets[prevIndex, centerIndex];
            int newPos = _animationOffsets[prevIndex, centerIndex + steps];


			int p1, p2;
			int x1, x2;
			int blackTextOffset = _blackTextOffsets[_currentIndex];

            // The start offsets come from column centerIndex of the row for the tab being left,
            // and the end offsets from column centerIndex + steps. Both texts move by the same
            // amount, since x2 - x1 equals p2 - p1.
            p1 = _centerPosition - _animationOffsets[prevIndex,centerIndex];
            p2 = _centerPosition - _animationOffsets[prevIndex, centerIndex] + blackTextOffset - _centerTabPosition;
            x1 = _centerPosition - _animationOffsets[prevIndex, centerIndex + steps];
            x2 = _centerPosition - _animationOffsets[prevIndex, centerIndex + steps] + blackTextOffset - _centerTabPosition;

            

            // do the animation
            _whiteText.SetOffset(p1, 0);
            _blackText.SetOffset(p2, 0);

			// start the tray moving
			PActivity tabMove = _whiteText.AnimateToPositionScaleRotation(x1, 0, 1, 0, 600);
			_blackText.AnimateToPositionScaleRotation(x2, 0, 1, 0, 600);

			_tabItems[prevIndex].RemoveScrollbars();
			_tabItems[prevIndex].OnFocusLost();
			
			if (_tabItems[prevIndex].IsTileListTab)
			{
				((TileListCanvas)_tabItems[prevIndex].ScrollingCanvas).RemoveCenterRect();
				((TileListCanvas)_tabItems[prevIndex].ScrollingCanvas).HideMessageText();
			}

			// animate the new list by sliding it up
			_tabItems[_currentIndex].ResetScrollPosition();
			
			_tabItems[_currentIndex].OnFocusGained();

			Canvas upperCanvas = _tabItems[_currentIndex].ScrollingCanvas as Canvas;


			// set the offset to the scroll position of the list 
			upperCanvas.SetOffset(0, _tabItems[_currentIndex].ScrollOffset);

			//////////////////////////////////////
			// cache the image in a bitmap buffer
			//////////////////////////////////////
			upperCanvas.CacheRepresentation(clientControl.Camera.ViewScale);


            // animate it
            upperCanvas.AnimateToPositionScaleRotation(0, 0, 1, 0, 600);

			// Focus, scrollbars and the empty list message for the new tab are set up only after
			// the animation ends.
			tabMove.ActivityFinished = new ActivityFinishedDelegate(TabAnimationFinished);
			clientControl.Activities.Add(tabMove);
        }

		internal void TabAnimationFinished(PActivity activity)
		{
			_tabItems[_currentIndex].ScrollingCanvas.ClearCachedRepresentation();

			_tabItems[_currentIndex].AddScrollbars();

            // show the message if the list is empty
            if (_tabItems[_currentIndex].IsTileListTab)
            {
                ((TileListCanvas)_tabItems[_currentIndex].ScrollingCanvas).AddCenterRect();
                ((TileListCanvas)_tabItems[_currentIndex].ScrollingCanvas).SetMessageText();
            }



			_tabItems[_currentIndex].SetInitialFocus();

			// The activity was added to clientControl.Activities when the animation started and is
			// removed here, once it has finished.
			clientControl.Activities.Remove(activity);
		
			// Re-enable key down events now that the tab animation is complete
			clientControl.InTransition = false;
		}

		internal void SetInitialFocus()
		{
			_tabItems[_currentIndex].SetInitialFocus();
		}


		private void DisplayTabContent(int index)
		{
			// remove current tab bounds, if we are showing them
			if (_currentUpperCanvas != null && _currentUpperCanvas.Parent != null)
				RemoveChild(_currentUpperCanvas);

			// remove current tab bounds, if we are showing them
			if (_currentLowerCanvas != null && _currentLowerCanvas.Parent != null)
				RemoveChild(_currentLowerCanvas);

            // The previous search canvas is removed and the new tab's one is added.
            if (_searchCanvas != null && _searchCanvas.Parent != null)
                RemoveChild(_searchCanvas);
            _searchCanvas = _tabItems[index].getSearchCanvas();
            if (_searchCanvas != null)
                AddChild(_searchCanvas);


			_currentUpperCanvas = _tabItems[index].getUpperCanvas();
			// add new upper tab bounds
			AddChild(_currentUpperCanvas);

			// get lower tab bounds
			if (_tabItems[index].getLowerCanvas() != null)
			{
				_currentLowerCanvas = _tabItems[index].getLowerCanvas();
				AddChild(_currentLowerCanvas);
			}
			else _currentLowerCanvas = null;
		}

		private void LoadTileListTab(int tabIndex, string rootListKey)
		{
			// The check allows tabIndex == TABS, which is one past the last element of _tabItems.
			CONSTRAINT.REQUIRE(tabIndex >= 0 && tabIndex <= TABS, "tabIndex out of range");

			// for every inbox message in tile list
			try 
			{
				ArrayList sortedTileKeys = InboxMessageManager.GetSortedTileKeys(rootListKey);
				_tabItems[tabIndex].ClearTileList();

				CONSTRAINT.ENSURE(sortedTileKeys != null, rootListKey + " is missing from the store");
				// The loop walks from Count - 2 down to 0, so the last key in the sorted list is
				// never read as a tile. A list with zero or one key gets the empty list text
				// instead.
				if (sortedTileKeys.Count > 1)
				{
					for(int i = sortedTileKeys.Count-2;i>=0;i--)
					{
						TileSummary tile = new TileSummary();
						try 
						{
							// get the tile descriptor
							string keyString = sortedTileKeys[i] as string;
							IStorageNode tileKey = ValsaVioControl.Store.getNode(rootListKey + "/" + keyString);

							// get message id from descriptor
							string messageID = tileKey.value as string;

							// load all the information
							tile.Key = "conversations/messages/" + messageID + "/data";
							IStorageNode tileData = ValsaVioControl.Store.getNode(tile.Key);

							// verify that we are fully wrote out to the store
							CONSTRAINT.ENSURE(tileData.numChildren == INBOX_DATA_ITEM_COUNT, "Error reading inbox message");

							// set details in tile
							tile.Sender = (string)tileData.getNode("user").value;

							// The date is parsed with DateTime.Parse and the current culture; a
							// value that does not parse throws and that tile is skipped.
							tile.Date = System.DateTime.Parse((string)tileData.getNode("date").value);

							tile.Message = (string)tileData.getNode("text").value;
							tile.Name = (string)tileData.getNode("name").value;
							tile.TileID = (string)tileData.getNode("tile_id").value;
							tile.Description = (string)tileData.getNode("desc").value;
							tile.ThumbBitmap = ValsaVioControl.Store.BitmapItem("conversations/messages/" + messageID + "/data/thumb");
                            tile.QuarterBitmap = ValsaVioControl.Store.BitmapItem("conversations/messages/" + messageID + "/data/quarter");

							tile.MessageID = messageID;

                            // The widths are read but not used; reading them throws when a bitmap
                            // is missing, so such a tile is skipped before AddTile.
                            int w1 = tile.ThumbBitmap.Width;
                            int w2 = tile.QuarterBitmap.Width;


							_tabItems[tabIndex].AddTile(tile);
						} 
						catch(System.Exception ex)
						{
                            LOG.INFO("ERROR: Unable to load inbox message for tile "+tile.TileID+" Exception: "+ex.Message);
						}

					}
				}
				else
				{
					_tabItems[tabIndex].AddEmptyListText();
				}
			} 
			catch(System.Exception)
			{
				LOG.INFO("Error loading from store folder " + rootListKey);
			}
		}



		// EVENT HANDLING

		internal void AddTileToZoomspaceList(string messageID, int tileNum, bool moveOldTileToDeleted)
		{
			string posnStr;
			ClientUtil.GetPosFromTileNum(clientControl, tileNum, out posnStr);

			IStorageNode receiverPos = ValsaVioControl.Store.getNode("conversations/position-map/"+posnStr);
			
			// This _node is not initialized yet
			if(receiverPos.parent == null) 
			{
				if(moveOldTileToDeleted)
					this.LaunchTileMetadataReceiverService(tileNum);   // now we know what DHT id to get
				
				receiverPos = ValsaVioControl.Store.createNode("conversations/position-map/"+posnStr);
			}

			// The previous occupant is read before it is overwritten; it is the only record of
			// which message gets moved to Deleted.
			string oldMessageID = receiverPos.value as string;

			// Overwrites old tile, but there is still his information in inbox list

			receiverPos.value = messageID;

			// Reverse mapping from message to position in zoomspace, so i don't have keep both messages to send receivers
			IStorageNode messagePos = ValsaVioControl.Store.createNode("conversations/messages/"+messageID+"/position");

			messagePos.value = posnStr;

			// An empty or null old ID means the position was free, so nothing moves to Deleted.
			if(moveOldTileToDeleted && oldMessageID != null && oldMessageID!= "")
			{
				// Move the old tile to Deleted
				// this will be empty if we bypassed tile preview AND there was no outgoing message previously in the list
				AddToDeletedList(oldMessageID);
				InboxMessageManager.RemoveFromZoomSpace(oldMessageID, posnStr);
			}
		}

        private void LaunchTileMetadataReceiverService(int tileNum)
        {
            TileMapping tileMapping = TileListMapping.GetTile(tileNum);
		    
            if (tileMapping != null)
            {
                ValsaVioControl.TileMetadataDownloadHandler downloadHandler = 
                    new ValsaVioControl.TileMetadataDownloadHandler(_clientControl, tileMapping.id, new ValsaVioControl.TileMetadataDownloadHandler.TileMetadataDownloadCompleted(this.TileMetadataDownloadComplete));

                downloadHandler.StartDownload();
            }
        }

        /// <summary>
        /// Only a successful download adds the message to Deleted; a failure does nothing.
        /// </summary>
        private void TileMetadataDownloadComplete(ValsaVioControl clientControl, bool success, string messageId)
        {
            if (success)
                AddToDeletedList(messageId);
        }

		internal void DeleteInboxMessage(string messageID)
		{
			AddToDeletedList(messageID);
			RemoveInboxMessage(messageID);
		}

		private void AddToDeletedList(string messageID)
		{
			// The Deleted list on screen is rebuilt after each addition, so it matches the store.
			InboxMessageManager.AddToList("/deleted", messageID);
			
			LoadList(DELETED_TAB, "conversations/deleted-list");
		}

		private void RemoveInboxMessage(string messageID)
		{
			InboxMessageManager.RemoveInboxMessage(messageID);
			LoadList(INBOX_TAB, "conversations/inbox-list");
		}

        // Key Events forwarded to tab items
        internal void HandleKeyPress(System.Windows.Forms.Keys key)
        {
            _tabItems[_currentIndex].KeyDown(key);
        }
	}
}
