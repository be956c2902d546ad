using System;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using ValsaVio.Runtime.Interop;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	internal class PopularTab : TabItem
	{
		private Text _welretoListText;
		private Text _welretoTitleText;
		/// <summary>
		/// Holds the digits typed since the tab last took focus; SetInitialFocus resets it.
		/// </summary>
		private string _code = ""; 
		private bool _showEasterEgg = false;

		internal PopularTab(int y, int availHeight, ValsaVioControl valsaVio, ZeroMenuNode node, Drawable closeButton,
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

			// Clearing the typed digits here means a code has to be entered in full in one visit
			// to the tab.
			_code = "";
		}

		private void InitUI()
		{
			InitLowerCanvas();
			InitUpperCanvas(POPULAR_CANVAS_NAME);

			TileListCanvas.DrawRails(_scrollingCanvas);
			_node.DrawRoundedCorners(_upperCanvas);

			(_scrollingCanvas as TileListCanvas).EmptyListMsg = "Coming Soon!";
		}
		
		private void InitLowerCanvas()
		{
			_lowerCanvas = new Canvas(null, "inbox-tab-lower-canvas", (CanvasType)5);
			_lowerCanvas.background = new Brush(Constants.ZERO_MENU_BACKGROUND_COLOR);
			_lowerCanvas.SetBounds(0, 0, _width, 60);
			_lowerCanvas.SetOffset(0, _height - 60);
		}		
		
        /// <summary>
		/// Tries to move sel up 1 place.  If it could not move, the focus is handed to closeButton.
		/// </summary>
		internal override bool MoveUp()
		{
			// Focus moves to the close button only when the list cannot move further up.
			bool ret = base.MoveUp();
			
			if (!ret)
			{
				_focus = _closeButton;
				_focus.requestFocus();
			}
			
			return ret;
		}
		

        /// <summary>
		/// Tries to move sel down 1 place, first taking the focus back from closeButton if it has it.
		/// </summary>
		internal override bool MoveDown()
		{
			// if we're currently on the closeButton, then the user indicated that they want to go back
			// into the list, so move the focus back to the list and let superclass' logic handle moving down in the list
			if (_closeButton.hasFocus)
			{
				// Focus goes back to the list before the base move, so the first Down press after
				// the close button has focus already moves within the list.
				_focus = _scrollingCanvas;
				_focus.requestFocus();
			}
			
			return base.MoveDown();
		}
		

        /// <summary>
        /// Not needed for this tab.
        /// </summary>
        internal override void AddTile(TileSummary tile)
		{
		}
		
		
        /// <summary>
        /// Pressing a digit, to check if we've found an Easter Egg.
        /// </summary>
		internal void PressDigit(int digit)
		{
			_code += digit.ToString();
			// The buffer is cleared only on a match. Any other digits stay, so after one wrong
			// digit "1214" can no longer match until focus resets the buffer.
			if (_code.Equals("1214"))
			{
				ToggleEasterEgg();
				_code = "";
			}
		}

		
		internal void ToggleEasterEgg()
		{
			_showEasterEgg = !_showEasterEgg;
			if (_showEasterEgg)
			{
				(_scrollingCanvas as TileListCanvas).RemoveEmptyListMsg();

				// Rails are hidden on both canvases so the credits text is drawn over a plain
				// background.
				TileListCanvas.HideRails(_upperCanvas);
				TileListCanvas.HideRails(_scrollingCanvas);

				AddWelretoList();
				
				// need to wait for the _welretoListText to get a measurement before
				// we init scrolling
				InitScrolling(_node.CornerSize + (int)_welretoListText.height);
			}
			else
			{
				// Scrolling is stopped before the text is removed, so the animation never runs on
				// a detached child.
				StopScrolling();

				RemoveWelretoList();

				TileListCanvas.DrawRails(_upperCanvas);
				TileListCanvas.DrawRails(_scrollingCanvas);

				(_scrollingCanvas as TileListCanvas).AddEmptyListMsg();
			}
		}

		private void AddWelretoList()
		{
			TileListCanvas tileListCanvas = _scrollingCanvas as TileListCanvas;

			// the easter egg animation involves scrolling _scrollingCanvas, which is set up to 
			// scroll through tiles that the search engine has sent back to us.  So, to display
			// the easter egg, I draw _welretoListText in the same canvas as where the tiles were
			// being displayed...seems ok since we stopped scrolling the canvas above

			if (_welretoListText == null)
			{
				// Both Text objects are built once and reused each time the toggle is switched on;
				// only their width and offset are set again.
				_welretoListText = new Text();
				_welretoListText.textAlignment = (TextAlignment)1;
				_welretoListText.font = new Font("Segoe Condensed", 10, System.Drawing.FontStyle.Regular);
				_welretoListText.text = GetWelretoList();
			}
			if (_welretoTitleText == null)
			{
				_welretoTitleText = new Text();
				_welretoTitleText.textAlignment = 0;
				_welretoTitleText.font = new Font("Segoe Condensed", 10, System.Drawing.FontStyle.Regular);
				_welretoTitleText.textColor = new Color(Constants.COLOR_WHITE);
				_welretoTitleText.text = "Meet the Welreto Team!";
			}

			_welretoListText.width = clientControl.Width - 20;
			_welretoTitleText.width = clientControl.Width - 12;

			// The list is centred in the scrolling canvas: it is 20 pixels narrower than the
			// control, so it sits 10 pixels in on each side when the canvas is as wide as the
			// control.
			_welretoListText.SetOffset((tileListCanvas.width - _welretoListText.width) / 2, _upperCanvas.y);
			_welretoTitleText.SetOffset(6, 6);

			tileListCanvas.AddChild(_welretoListText);
			_lowerCanvas.AddChild(_welretoTitleText);
		}


		private void RemoveWelretoList()
		{
			// Null checks let this run before the credits have ever been shown.
			if (_welretoListText != null)
				_welretoListText.RemoveFromParent();
			if (_welretoTitleText != null)
				_welretoTitleText.RemoveFromParent();
		}
		
		
		private string GetWelretoList()
		{
			string ret = "\nAbel Fenwick\nAlma Quill\nAmos Trevane\nAnya Holbrook\nBasil Ormond\nBianca Vesely\nCedric Wynn"
					   + "\nCelia Brandt\nDara Pollock\nDexter Lyle\nEdith Marrow\nElias Thorne\nFiona Beckett\nFelix Dunmore\nGemma Ashby"
					   + "\nGideon Farrow\nHattie Lindqvist\nHugo Penhale\nIda Carrow\nIvo Rendell\nJonah Whitcombe\nJuno Aldane\nKasimir Wolde"
					   + "\nKeira Lenox\nLeona Fairweather\nLinus Garrick\nMabel Sorrel\nMagnus Teague\nNadia Corliss\nNolan Easterby\nOdette Mayhew"
					   + "\nOren Kestrel\nPerpetua Dawes\nQuentin Hale\nRosalind Yarrow\nRufus Pembury\nSaskia Orme\nSilas Bramwell\nTamsin Ludlow"
					   + "\nThaddeus Crane\nUlla Margrave\nVance Tolliver\nWanda Keswick\nWilbur Ashdown\nXenia Rowell\nYusuf Calder\nZelda Harrowgate\nZeno Fairley";

			return ret;
		}
	}   
}
