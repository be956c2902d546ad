/*
 * Builds one button, centres it in the tab's visible area and sends both a click on it and the 1
 * key to clientControl.Exit. The base TabItem supplies the canvases, sizes and focus handling.
 */
using System.Windows.Forms;

namespace ValsaVio.Client
{
	/// <summary>
	/// Zero-menu tab that ends the program: its Exit button, key 1 or Enter.
	/// </summary>
	internal class ExitTab : TabItem
	{
		private Button _exitButton;

		internal ExitTab(int y, int availHeight, ValsaVioControl clientControl, ZeroMenuNode node,
			Drawable closeButton, TabControl tabControl)
			: base(y, clientControl.Width, clientControl.Height, availHeight, clientControl, node,
				closeButton, tabControl)
		{
			// A tab without a list, so it takes the rail-less options canvas.
			InitUpperCanvas(OPTIONS_CANVAS_NAME);

			string path = "/UI/Common/";
			_exitButton = new Button(ButtonType.simple,
				ValsaVioControl.Store.BitmapItem(path + Constants.STORE_EXIT_REST),
				ValsaVioControl.Store.BitmapItem(path + Constants.STORE_EXIT_FOCUSED), null);
			_exitButton.id = "exit-button";
			_exitButton.onClick += new ClientEventHandler(_exitButton_onClick);
			// The offsets centre the button: a 240-wide tab and a 100-wide button give x = (240 -
			// 100) / 2 = 70, and odd gaps round down.
			_exitButton.SetOffset((_width - _exitButton.width) / 2, (_availHeight - _exitButton.height) / 2);
			_scrollingCanvas.AddChild(_exitButton);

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
			_focus = _exitButton;
			_focus.requestFocus();
		}

		internal override void KeyDown(Keys key)
		{
			// Key 1 is the only key this override acts on; it goes through doClick, so it runs the
			// same handler as a click.
			if (key == Keys.D1)
				_exitButton.doClick();
		}

		private void _exitButton_onClick(ClientEventArgs args)
		{
			clientControl.Exit();
		}
	}
}
