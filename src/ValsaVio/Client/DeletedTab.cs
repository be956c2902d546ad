/*
 * Builds a tab whose scrolling canvas is a tile list. The constructor creates a 60-pixel strip at
 * the bottom and the upper canvas, draws rails and rounded corners, and sets the message shown
 * when the list is empty. Up/Down navigation and new tiles are passed on to the tile list.
 */
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

namespace ValsaVio.Client
{
	internal class DeletedTab : TabItem
	{
		internal DeletedTab(
			int y,
			int availHeight,
			ValsaVioControl clientControl,
			ZeroMenuNode node,
			Drawable closeButton, 
			TabControl tabControl)
			: base(y, clientControl.Width, clientControl.Height, availHeight, clientControl, node, closeButton, tabControl)
		{
			InitUI();
			
			// Runs after InitUI, because the rails and corners are drawn onto canvases that InitUI
			// has just set up.
			TileListCanvas.DrawRails(_scrollingCanvas);

			_node.DrawRoundedCorners(_upperCanvas);
		
			(_scrollingCanvas as TileListCanvas).EmptyListMsg = "No items in list";
		}
		
		internal override void SetInitialFocus()
		{
			_focus = _scrollingCanvas;
			_focus.requestFocus();
		}

		private void InitUI()
		{
			InitLowerCanvas();
			InitUpperCanvas(DELETED_CANVAS_NAME);
		}

		private void InitLowerCanvas()
		{
			_lowerCanvas = new Canvas(null, "inbox-tab-lower-canvas", CanvasType._internal);
			_lowerCanvas.background =  new WrappedTypes.Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);
			// The strip is 60 pixels tall, and the offset places its bottom edge at the bottom of
			// the tab.
			_lowerCanvas.SetBounds(0, 0, _width, 60);
			_lowerCanvas.SetOffset(0, _height - 60);
		}
		
		internal override bool MoveUp()
		{
			return (_scrollingCanvas as TileListCanvas).MoveUp();
		}
		
		internal override bool MoveDown()
		{
			return (_scrollingCanvas as TileListCanvas).MoveDown();
		}

		internal override 	void AddTile(TileSummary tile)
		{
			// Each tile shows its name on the first line and its description below it.
			string tmpDescription = tile.Name + "\n" + tile.Description;
			
			(_scrollingCanvas as TileListCanvas).AddTile(tile, tmpDescription);
		}
	}
}
