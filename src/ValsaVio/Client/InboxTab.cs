/*
 * Sets up the inbox tab with item deletion allowed: a scrolling tile list with rails and an
 * empty-list message, an upper canvas with rounded corners, and a 60-pixel lower canvas at the
 * bottom. Initial focus, up and down moves and new tiles all go to the scrolling canvas, which is
 * cast to TileListCanvas each time it is used.
 */
using System.Windows.Forms;
using System.Drawing;

using GARREREN.LORRILIO.PocketPiccolo;

namespace ValsaVio.Client
{
    /// <summary>
    /// Summary description for InboxTab.
    /// </summary>
    internal class InboxTab : TabItem
    {
        internal InboxTab (int y, int availHeight, ValsaVioControl clientControl, ZeroMenuNode node,
            Drawable closeButton, TabControl tabControl) 
            : base (y, clientControl.Width, clientControl.Height, availHeight, clientControl, node, 
                closeButton, tabControl) 
        {
           // Lets items be deleted from this tab.
           _allowItemDelete = true;
            // Runs before the rails and corners are drawn, so the canvases are set up first.
            InitUI();
            TileListCanvas.DrawRails(_scrollingCanvas);
            _node.DrawRoundedCorners(_upperCanvas);
            (_scrollingCanvas as TileListCanvas).EmptyListMsg = "No items in list";
        }

        #region Internal API
        internal override void SetInitialFocus() 
        {
            // Records the list canvas in _focus before requesting focus for it.
            _focus = _scrollingCanvas;
            _focus.requestFocus();
        }

        private void InitUI() {
            InitLowerCanvas();
            InitUpperCanvas(INBOX_CANVAS_NAME);
        }

        private void InitLowerCanvas() 
        {
            _lowerCanvas = new Canvas(null, "inbox-tab-lower-canvas", CanvasType._internal);
            _lowerCanvas.background = new ValsaVio.Client.WrappedTypes.Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);
            _lowerCanvas.SetBounds(0, 0, _width, 60);
            // Pins the 60-pixel lower canvas to the bottom of the tab.
            _lowerCanvas.SetOffset(0, _height-60);
        }

        internal override bool MoveUp()
        {
            // Returns the list canvas's result unchanged, and MoveDown does the same.
            return (_scrollingCanvas as TileListCanvas).MoveUp();
        }

        internal override bool MoveDown()
        {
            return (_scrollingCanvas as TileListCanvas).MoveDown();
        }

        /// <summary>
        /// Inbox tiles show their Message text as the list label.
        /// </summary>
        internal override void AddTile(TileSummary tile) 
        {
            string tileText = tile.Message;
            (_scrollingCanvas as TileListCanvas).AddTile(tile, tileText);
        }

        #endregion
    }
}
