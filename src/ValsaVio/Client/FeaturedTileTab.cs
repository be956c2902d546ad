using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using ValsaVio.Runtime.Interop;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	/// <summary>
	/// FeaturedTileTab implements the UI of TabItem.FEATURED_TAB.
	/// </summary>
	class FeaturedTileTab : TabItem
	{
		/// <summary>
		/// Builds only the base layout; the canvases are created later in FinishLoadingUI, so
		/// nothing here may touch _scrollingCanvas.
		/// </summary>
		internal FeaturedTileTab(int y, int availHeight, ValsaVioControl valsaVio, ZeroMenuNode node, Drawable closeButton,
			TabControl tabControl) 
			: base(y, valsaVio.Width, valsaVio.Height, availHeight, valsaVio, node, closeButton, tabControl)
		{
		}


		internal override void FinishLoadingUI()
		{
			InitUI();
		}

		internal override void SetInitialFocus()
		{
			_focus = _scrollingCanvas;
			_focus.requestFocus();
		}
		
		private void InitUI()
		{
			InitLowerCanvas();
			// The lower canvas is created first, before the upper canvas is set up.
			InitUpperCanvas(FEATURED_CANVAS_NAME);

			// Rails are drawn on the scrolling canvas only after both canvases exist.
			TileListCanvas.DrawRails(_scrollingCanvas);
			_node.DrawRoundedCorners(_upperCanvas);

			(_scrollingCanvas as TileListCanvas).EmptyListMsg = "Coming Soon!";
		}

		private void InitLowerCanvas()
		{
			_lowerCanvas = new Canvas(null, "inbox-tab-lower-canvas", (CanvasType)5);
			_lowerCanvas.background = new Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);
			_lowerCanvas.SetBounds(0, 0, _width, 60);
			// Pins a 60-pixel strip to the bottom: on a 320-high control it spans y 260 to 320.
			_lowerCanvas.SetOffset(0, _height - 60);
		}		

        /// <summary>
		/// Tries to move sel up 1 place.  Returns a boolean indicating whether or not 
		/// it actually moved.
		/// </summary>
		internal override bool MoveUp()
		{
			return (_scrollingCanvas as TileListCanvas).MoveUp();
		}

	
        /// <summary>
		/// Tries to move sel down 1 place.  Returns a boolean indicating whether or not 
		/// it actually moved.
		/// </summary>
		internal override bool MoveDown()
		{
			return (_scrollingCanvas as TileListCanvas).MoveDown();
		}
		

		internal override void AddTile(TileSummary tile)
		{
			// The tile is listed as two lines, name above description.
			string abbrev = tile.Name + "\n" + tile.Description;
            (_scrollingCanvas as TileListCanvas).AddTile(tile, abbrev);
		}

	}
}
