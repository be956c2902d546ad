/*
 * Puts the fixed key guide into one text block in the scrolling canvas and sizes the scroll range
 * to fit it. It then gives the scrolling canvas the focus, so the base tab's scrolling does the
 * paging.
 */
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	/// <summary>
	/// Zero-menu tab with the key guide; up and down page through it.
	/// </summary>
	internal class HelpTab : TabItem
	{
		private const string HELP_TEXT =
			"Your Tiles live in the zoom space.\n\n" +
			"Zoom space: the arrows move between zones; 1, 3, 7 and 9 or a tap open a zone; 0 opens this menu.\n\n" +
			"Zone: 1, 3, 7 and 9 or a tap open a Tile; 2, 4, 6, 8 and the arrows move; 5 zooms out.\n\n" +
			"Tile: 4 Search, 6 Send, 7 Sponsor, 9 Rate, Z closes.\n\n" +
			"Add Tile: open a category or search, pick a Tile, Get it and choose the Tile it replaces.\n\n" +
			"Inbox: Tiles friends sent you. Deleted: Tiles you removed, to get back.";

		internal HelpTab(int y, int availHeight, ValsaVioControl clientControl, ZeroMenuNode node,
			Drawable closeButton, TabControl tabControl)
			: base(y, clientControl.Width, clientControl.Height, availHeight, clientControl, node,
				closeButton, tabControl)
		{
			InitUpperCanvas(HELP_CANVAS_NAME);

			// The text starts 10 pixels in and one corner size down, and is 20 pixels narrower
			// than the tab, leaving a 10-pixel margin on each side.
			Text text = InitText(10, _node.CornerSize, _width - 20, new Font("Segoe Condensed", 10, System.Drawing.FontStyle.Regular));
			text.text = HELP_TEXT;
			_scrollingCanvas.AddChild(text);
			// The scroll height adds one corner size above and one below the text: corners of 8
			// and text 300 high give 316.
			InitScrolling(_node.CornerSize * 2 + (int)text.height);

			_node.DrawRoundedCorners(_upperCanvas);
		}

		internal override Canvas getScrollingCanvas(string name, int width, int height)
		{
			return new Canvas(null, name + SCROLLING_CANVAS_NAME, CanvasType._internal);
		}

		internal override bool IsTileListTab
		{
			get { return false; }
		}

		internal override void SetInitialFocus()
		{
			_focus = _scrollingCanvas;
			_focus.requestFocus();
		}
	}
}
