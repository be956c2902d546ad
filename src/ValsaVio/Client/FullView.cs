/*
 * Shows one tile's full canvas. Go zooms the camera onto the tile's node, Return comes back from a
 * detail, dialog or message view, Leave hides the node, and KeyDown maps keys to clicks, hot-key
 * jumps and focus moves. Go caches the node at twice the view scale, turns off child painting and
 * starts a zoom animation. That animation ends in GoActivityFinished, which clears the caches,
 * turns painting back on and removes any loading placeholder. Return from a detail view stores the
 * detail canvas in a field that RemoveDetailCanvas later reads and clears. The ad display chosen
 * at construction is loaded in Go and Return and unloaded in Leave.
 */
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using ValsaVio.Client.WrappedTypes;
using Keys = System.Windows.Forms.Keys;

namespace ValsaVio.Client
{
	internal class FullView : View
	{
		internal FullView(ValsaVioControl clientControl, ZoneView zoneView, FullNode fullNode) : base(clientControl)
		{
			this.zoneView = zoneView;
			this.fullNode = fullNode;
			// State tiles, and tiles whose type is nonzero, get the state-tile ad display. Only a
			// plain tile of type 0 gets the default one. Both are shared singletons.
			if (fullNode.Tile is StateTile || fullNode.Tile.type != 0)
				_adDisplay = AdDisplayStateTile.Singleton;
			else
				_adDisplay = AdDisplay.Singleton;
		}

		internal override void Go(View prevView)
		{
			base.Go(prevView);
			// Blocks until the tile's queued load task has run, so the canvas is ready before the
			// layout and caching below.
			UIWorkQueue.Instance.EnsureTaskIsCompleted("load_" + fullNode.Tile.TileDescriptionPath);
			ClientUtil.ShowWaitCursor();
			Canvas canvas = fullNode.FullCanvas;
			// Layout is invalidated only when the available size differs from the size recorded on
			// the last visit. The new size is recorded first, so a later visit with the same size
			// skips the relayout.
			if (canvas.LastAvailableWidth != canvas.availableWidth ||
				canvas.LastAvailableHeight != canvas.availableHeight)
			{
				canvas.LastAvailableWidth = canvas.availableWidth;
				canvas.LastAvailableHeight = canvas.availableHeight;
				canvas.InvalidateLayout();
			}

			// A tile whose OnLoad has not yet run gets a placeholder over the node.
			// GoActivityFinished waits for the onload task and then removes it.
			if (!fullNode.Tile.OnLoadCalled)
			{
				//placeholder shown until the tile has finished loading
				GARREREN.LORRILIO.PocketPiccolo.PNode topLine = new GARREREN.LORRILIO.PocketPiccolo.PNode();
				topLine.Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(102, 102, 102));
				GARREREN.LORRILIO.PocketPiccolo.PNode header = new GARREREN.LORRILIO.PocketPiccolo.PNode();
				header.Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(38, 38, 38));
				GARREREN.LORRILIO.PocketPiccolo.PNode body = new GARREREN.LORRILIO.PocketPiccolo.PNode();
				body.Brush = fullNode.FullCanvas.Brush;
				GARREREN.LORRILIO.PocketPiccolo.PNode bottomLine = new GARREREN.LORRILIO.PocketPiccolo.PNode();
				bottomLine.Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(102, 102, 102));
				Image loadingImage = new Image(ValsaVioControl.Store, "/UI/Common/Tile-Loading");
				float imageWidth = loadingImage.width;
				float imageHeight = loadingImage.height;

				// Placeholder layout: a 1-pixel line at the top, a header as tall as the loading
				// image, the body filling the rest of the node, the image centred in the header,
				// and a 1-pixel line at the header's lower edge. For example, width 240 and an
				// image 100 wide put the image at x = 120 - 50 = 70.
				topLine.SetBounds(0, 0, canvas.availableWidth, 1);
				header.SetBounds(0, 0, canvas.availableWidth, imageHeight);
				body.SetBounds(0, header.Height, canvas.availableWidth, fullNode.Height - imageHeight);
				loadingImage.SetBounds(canvas.availableWidth / 2 - imageWidth / 2, 0, imageWidth, imageHeight);
				bottomLine.SetBounds(0, imageHeight, canvas.availableWidth, 1);

				_loadingMsg = new GARREREN.LORRILIO.PocketPiccolo.PNode();
				_loadingMsg.AddChild(topLine);
				_loadingMsg.AddChild(header);
				_loadingMsg.AddChild(body);
				_loadingMsg.AddChild(bottomLine);
				_loadingMsg.AddChild(loadingImage);
				fullNode.AddChild(_loadingMsg);
				// Set back to 1 when GoActivityFinished removes the placeholder.
				clientControl.FocusPriority = 2;
			}

			ClientUtil.SetVisibleAndPickable(clientControl.FullLayer, true);
			ClientUtil.SetVisibleAndPickable(fullNode, true);
			// Child painting stays off during the zoom, and the node is drawn from a cache made at
			// twice the current view scale. GoActivityFinished undoes both.
			fullNode.FullCanvas.PaintChildren = false;
			fullNode.CacheRepresentation(clientControl.Camera.ViewScale * 2);
			AppState.EnterTile(canvas.tile.Name, canvas.tile.Instance);
			_adDisplay.LoadAd(ref fullNode);
			// Pans by the negative of the current vertical offset, which returns the canvas to its
			// top before the zoom.
			fullNode.PanCanvas(canvas, -canvas.OffsetY, false);

			// The zoom has duration 350 and hands off to GoActivityFinished, which also removes
			// the activity from the list.
			PActivity zoomAct = clientControl.Camera.AnimateViewToCenterBounds(fullNode.GlobalBounds, true, 350);
			zoomAct.ActivityFinished = new ActivityFinishedDelegate(GoActivityFinished);
			clientControl.Activities.Add(zoomAct);
		}

		internal override void GoActivityFinished(PActivity activity)
		{
			// Finish step of the zoom: the layers behind the full view are hidden and the caches
			// made for the transition are dropped.
			clientControl.Camera.Brush = null;
			clientControl.Activities.Remove(activity);
			ClientUtil.SetVisibleAndPickable(clientControl.ZoomSpaceLayer, false);
			ClientUtil.SetVisibleAndPickable(clientControl.ZoneLayer, false);
			fullNode.ClearCachedRepresentation();

			// Pending cache tasks and cached images are cleared for zones 1 to 4. Then one new
			// cache task is queued, only for the zone this view came from, at the current view
			// scale.
			for (int zone = 1; zone <= 4; zone++)
			{
				UIWorkQueue.Instance.RemoveTaskIfExists("cache_zone" + zone.ToString());
				clientControl.GetZoneNode(zone).ClearCachedRepresentation();
			}

			ZoneNode zoneNode = zoneView.zoneNode;
			string taskName = "cache_zone" + zoneNode.ZoneNum.ToString();
			UIWorkQueue.Instance.AddTask(new ZoneView.CacheZoneTask(zoneView, 100, zoneNode, clientControl.Camera.ViewScale, taskName));
			ZoomSpaceView.ClearRepresentation(clientControl);

			// Painting and the tile's EnteredFull call happen only after the camera has arrived.
			fullNode.FullCanvas.PaintChildren = true;
			fullNode.FullCanvas.tile.EnteredFull();
			ClientUtil.HideWaitCursor();

			// Non-null only when Go built a placeholder. The tile's onload task is forced to
			// finish before the placeholder is taken off.
			if (_loadingMsg != null)
			{
				UIWorkQueue.Instance.EnsureTaskIsCompleted("onload_" + fullNode.Tile.id);
				_loadingMsg.RemoveFromParent();
				_loadingMsg = null;
				clientControl.FocusPriority = 1;
			}

			base.GoActivityFinished(activity);

			// Focus moves only when focusAfterUseId is set and the canvas finds a drawable with
			// that id. Otherwise focus is left unchanged.
			string focusId = fullNode.FullCanvas.focusAfterUseId;
			if (focusId != null)
			{
				Drawable focusDrawable = fullNode.FullCanvas.getDrawableById(focusId);
				if (focusDrawable != null)
					focusDrawable.requestFocus();
			}
		}

		internal override void UpdateCamera()
		{
			// Zero duration, so the camera jumps to the node without animating.
			clientControl.Camera.AnimateViewToCenterBounds(fullNode.GlobalBounds, true, 0);
		}

		internal override void Leave()
		{
			fullNode.FullCanvas.tile.LeavingFull();
			ClientUtil.SetVisibleAndPickable(fullNode, false);
			AppState.LeaveTile();
			_adDisplay.UnloadAd();
			// Leaving has no animation, so the finish step is called directly with a null
			// activity.
			LeaveActivityFinished(null);
		}

		internal override void Return(View prevView)
		{
			base.Return(prevView);
			// From a detail view, the detail canvas is either shrunk back to its rectangle or
			// removed at once. Dialog and message views get only the finish step, and any other
			// previous view gets neither.
			if (prevView is DetailView)
			{
				fullNode.PanCanvas(fullNode.FullCanvas, -fullNode.FullCanvas.OffsetY, false);
				DetailView detailView = prevView as DetailView;
				detailCanvas = detailView.detailCanvas;
				_adDisplay.LoadAd(ref fullNode);
				if (detailView.sourceDrawable != null)
				{
					// Both canvases are cached at a quarter of the view scale for the shrink.
					// ReturnActivityFinished clears both caches.
					detailCanvas.CacheRepresentation(clientControl.Camera.ViewScale / 4);
					fullNode.FullCanvas.CacheRepresentation(clientControl.Camera.ViewScale / 4);
					PActivity shrinkAct = detailCanvas.AnimateMatrixToBounds(detailView.currentDetailRect.X, detailView.currentDetailRect.Y,
						detailView.currentDetailRect.Width, detailView.currentDetailRect.Height, 350);
					// The tag carries the detail view to ReturnActivityFinished. For any other
					// tag, that method logs and skips the detail cleanup.
					shrinkAct.Tag = detailView;
					shrinkAct.ActivityFinished = new ActivityFinishedDelegate(ReturnActivityFinished);
					clientControl.Activities.Add(shrinkAct);
				}
				else
				{
					// With no source drawable, the canvas is removed at once and the finish step
					// runs with a null activity.
					RemoveDetailCanvas(detailView);
					ReturnActivityFinished(null);
				}
			}
			else if (prevView is DialogView)
				ReturnActivityFinished(null);
			else if (prevView is MessageView)
				ReturnActivityFinished(null);

			// Runs on every return, after any immediate finish step but before an animated shrink
			// completes.
			if (fullNode.FullCanvas.defaultUpperFocus != null)
				fullNode.FullCanvas.defaultUpperFocus.requestFocus();
		}

		internal override void ReturnActivityFinished(PActivity activity)
		{
			// A null activity means the return finished without animation, so only the cursor and
			// base steps run. Otherwise each object is checked for null, and a missing one is
			// logged instead of throwing.
			if (activity != null)
			{
				if (clientControl != null)
				{
					if (clientControl.Activities != null)
						clientControl.Activities.Remove(activity);
					else
						ValsaVio.Diagnostics.LOG.INFO("BUG: ReturnActivityFinished called with a null clientControl.Activities");
				}
				else
					ValsaVio.Diagnostics.LOG.INFO("BUG: ReturnActivityFinished called with a null clientControl");

				if (activity.Tag is DetailView)
				{
					DetailView detailView = activity.Tag as DetailView;
					if (detailView.detailCanvas != null)
					{
						detailView.detailCanvas.ClearCachedRepresentation();
						// If removing the detail canvas moved focus to its focus-after-use
						// drawable, the tile is told to suppress focus.
						Drawable prevFocus = fullNode.Focus;
						RemoveDetailCanvas(detailView);
						if (prevFocus != fullNode.Focus)
							fullNode.Tile.SuppressFocus = true;
					}
					else
						ValsaVio.Diagnostics.LOG.INFO("BUG: ReturnActivityFinished called with no detail canvas on the detail view");
				}
				else
					ValsaVio.Diagnostics.LOG.INFO("BUG: ReturnActivityFinished called with an activity that is not from a DetailView pop (" + activity.Tag + ")");

				if (fullNode != null)
				{
					if (fullNode.FullCanvas != null)
						fullNode.FullCanvas.ClearCachedRepresentation();
					else
						ValsaVio.Diagnostics.LOG.INFO("BUG: ReturnActivityFinished called with a null full node canvas");
				}
				else
					ValsaVio.Diagnostics.LOG.INFO("BUG: ReturnActivityFinished called with a null full node");
			}
			ClientUtil.HideWaitCursor();
			base.ReturnActivityFinished(activity);
		}

		internal override void DeactivateCanvases()
		{
			Canvas canvas = fullNode.FullCanvas;
			if (canvas != null)
			{
				// Focus is cleared before the canvas is deactivated.
				fullNode.Focus = null;
				canvas.OnDeactivate();
			}
		}

		internal override void ActivateCanvases()
		{
			Canvas canvas = fullNode.FullCanvas;
			if (canvas != null)
				canvas.OnActivate();
		}

		internal override void UnloadCanvases()
		{
			Canvas canvas = fullNode.FullCanvas;
			if (canvas != null)
				canvas.Unload();
		}

		internal override void LoadCanvases()
		{
			Canvas canvas = fullNode.FullCanvas;
			if (canvas != null)
				canvas.Load();
		}

		/// <summary>
		/// Reads the detailCanvas field, so Return must set it first; the field is null on exit. A
		/// focus-after-use id is looked up in the full canvas, and a drawable found there becomes
		/// the node's focus without a requestFocus call.
		/// </summary>
		private void RemoveDetailCanvas(DetailView detailView)
		{
			detailView.SetDetailCanvas(null);
			string focusId = detailCanvas.GetFocusAfterUse(detailCanvas);
			if (focusId != null)
			{
				Drawable focusDrawable = fullNode.FullCanvas.getDrawableById(focusId);
				if (focusDrawable != null)
					fullNode.Focus = focusDrawable;
			}
			detailCanvas = null;
		}

		internal override void KeyDown(Keys key)
		{
			// Enter clicks the focused item. Escape, Z and both 5 keys press ZButton. Keys 1-3 and
			// keypad 7-9 jump to hot keys 1-3. The other digits, keypad keys and F1/F2 click the
			// numbered buttons. Unlisted keys do nothing.
			switch (key)
			{
				case Keys.Enter:
					fullNode.ClickFocus();
					break;
				case Keys.Escape:
				case Keys.D5:
				case Keys.Z:
				case Keys.NumPad5:
					fullNode.ZButton.doClick();
					break;
				case Keys.D1:
				case Keys.NumPad7:
					fullNode.GoHotKey(1);
					break;
				case Keys.D2:
				case Keys.NumPad8:
					fullNode.GoHotKey(2);
					break;
				case Keys.D3:
				case Keys.NumPad9:
					fullNode.GoHotKey(3);
					break;
				case Keys.D4:
				case Keys.NumPad4:
					fullNode.Button4.doClick();
					break;
				case Keys.D6:
				case Keys.NumPad6:
					fullNode.Button6.doClick();
					break;
				case Keys.D7:
				case Keys.NumPad1:
				case Keys.F1:
					fullNode.Button7.doClick();
					break;
				case Keys.D9:
				case Keys.NumPad3:
				case Keys.F2:
					fullNode.Button9.doClick();
					break;
				case Keys.Left:
				case Keys.Up:
				case Keys.Right:
				case Keys.Down:
					// Arrow keys move focus only while no text is being edited.
					if (!clientControl.EditingText)
					{
						// Down is only a default; each arrow key reaches a case below that sets
						// its own direction.
						FullNode.FocusDir dir = FullNode.FocusDir.Down;
						switch (key)
						{
							case Keys.Left:
								dir = FullNode.FocusDir.Left;
								break;
							case Keys.Right:
								dir = FullNode.FocusDir.Right;
								break;
							case Keys.Up:
								dir = FullNode.FocusDir.Up;
								break;
							case Keys.Down:
								dir = FullNode.FocusDir.Down;
								break;
						}
						fullNode.MoveFocusImpl(new FullNode.MoveFocusArgs(dir, fullNode, fullNode.FullCanvas));
					}
					break;
			}
		}

		internal ZoneView zoneView;
		internal FullNode fullNode;
		internal Canvas detailCanvas;
		internal IAdDisplay _adDisplay;
		private GARREREN.LORRILIO.PocketPiccolo.PNode _loadingMsg;
	}
}
