/*
 * Builds a full-screen black loading screen: a message area, a progress label, and a progress bar
 * made from background, fill, mask and end images. ProgressNode owns the layout. Each setter
 * refreshes the label text, and every text change runs ScreenDimensionsUpdated, which re-lays
 * everything out and then moves the fill through SetProgressMeter. A WinForms timer cycles through
 * the message list. ProgressView wraps the node as a View. It adds the node on Go and removes it
 * on Leave, optionally after a pause activity.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using ValsaVio.Client.WrappedTypes;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

using Point = ValsaVio.Client.WrappedTypes.Point;
using Color = ValsaVio.Client.WrappedTypes.Color;

namespace ValsaVio.Client
{
	internal class ProgressNode : PNode
	{
		private const string UI_COMMON_KEY_BASE = "UI/Common/";
		private const int FONT_SIZE = 12;
		private const int SIDE_MARGIN = 20;
		private const int TOP_MARGIN = 20;
		private const int MIN_SPACING = 20;
		private const int BOTTOM_MARGIN = 20;
		/// <summary>
		/// Used as a WinForms timer interval in milliseconds, which is ten seconds.
		/// </summary>
		private const int ROTATE_INTERVAL = 10000;
		private Canvas _canvas;
		private MessageText _messageText;
		private Text _progressText;
		private Image _progressBackground;
		private Image _progressMask;
		private Image _progressFill;
		private Image _progressEnd;
		private ArrayList _messages;
		/// <summary>
		/// Also serves as the lock object shared by the Messages setter and the tick handler.
		/// </summary>
		private System.Windows.Forms.Timer _rotateTimer;
		private ValsaVioControl _clientControl;
		private string _progressLabel = "Loading...";
		private bool _showPercentage = true;
		private int _percentComplete = 0;
		private bool _rotateMessages = false;
		private int _messageIndex = 0;

		internal ProgressNode(ValsaVioControl clientControl)
		{
			_clientControl = clientControl;

			_rotateTimer = new System.Windows.Forms.Timer();
			_rotateTimer.Interval = ROTATE_INTERVAL;
			_rotateTimer.Tick += new EventHandler(rotateTimer_Tick);

			// InitUI ends with a layout pass, so clientControl must already be set when it runs.
			InitUI();
		}

		internal ValsaVioControl clientControl
		{
			get
			{
				return _clientControl;
			}
		}

		internal string ProgressLabel
		{
			set
			{
				_progressLabel = value;
				SetProgressText();
			}
		}

		internal bool ShowPercentage
		{
			set
			{
				_showPercentage = value;
				SetProgressText();
			}
		}
        
		/// <summary>
		/// Out-of-range values are clamped: 150 becomes 100 and -5 becomes 0.
		/// </summary>
		internal int PercentComplete
		{
			set
			{
				_percentComplete = value;
				if (_percentComplete < 0)
					_percentComplete = 0;
				if (_percentComplete > 100)
					_percentComplete = 100;
                
				SetProgressText();
			}
		}

		internal bool RotateMessages
		{
			set
			{
				_rotateMessages = value;
				if (_rotateMessages)
					_rotateTimer.Enabled = true;
				else
					_rotateTimer.Enabled = false;
			}
		}

		internal int RotateInterval
		{
			set
			{
				// The value is in milliseconds and can be set whether or not rotation is enabled.
				_rotateTimer.Interval = value;
			}
		}

		/// <summary>
		/// Replacing the list restarts from the first message and shows it at once by calling the
		/// tick handler directly. A null or empty list blanks the message text.
		/// </summary>
		internal ArrayList Messages
		{
			set
			{
				lock (_rotateTimer)
				{
					_messages = value;
					_messageIndex = 0;
					rotateTimer_Tick(this, new EventArgs());
				}
			}
		}

		private void rotateTimer_Tick(object sender, EventArgs e)
		{
			lock (_rotateTimer)
			{
				if ((_messages != null) && (_messages.Count > 0))
				{
					// Wraps around at the end or after a shorter list is assigned. With three
					// messages the index runs 0, 1, 2 and then returns to 0.
					if (_messageIndex >= _messages.Count)
						_messageIndex = 0;

					// A non-string item yields null text because of the as cast.
					_messageText.text = _messages[_messageIndex] as string;
					_messageIndex++;
				}
				else
					_messageText.text = string.Empty;
			}

			// messages could be any length, so the bounds might change
			ScreenDimensionsUpdated();

			// marking this activity as something that resets the system idle timer
			UserNotifications.SystemIdleTimerReset();
		}

		/// <summary>
		/// Builds the label: "Loading..." at 40 percent shows as "Loading... 40%". A null label
		/// shows only "40%". With the percentage off, the label or an empty string is shown alone.
		/// </summary>
		private void SetProgressText()
		{
			if (_progressLabel != null)
			{
				_progressText.text = _progressLabel;
				
				if (_showPercentage)
				{
					// ProgressLabel may be null or not, but the percentage text must always come after
					_progressText.text = _progressText.text + " " + _percentComplete + "%";
				}
			}
			else
			{
				_progressText.text = string.Empty;
				
				if (_showPercentage)
				{
					// this is a bit of a hack because we only update the percentage part of the label
					_progressText.text = _percentComplete + "%";
				}
			}

			// A new text can change the label height, and the layout pass is also what moves the
			// fill for a new percentage.
			ScreenDimensionsUpdated();
		}

		private void SetProgressMeter()
		{
			// The fill starts with its right edge 6 pixels past the background's left edge and
			// slides 2.16 pixels per percent, 216 in total. With a background x of 100 and a fill
			// width of 220, x is -114 at 0% and 102 at 100%.
			_progressFill.x = (_progressBackground.x - _progressFill.width) + 6;
			_progressFill.x += (_percentComplete * 2.16f);

			// The end image is shown only at exactly 100, placed at the fill's right edge, and
			// removed at any other value.
			if (_percentComplete == 100)
			{
				_canvas.AddChild(_progressEnd);
				_progressEnd.y = _progressBackground.y;
				_progressEnd.x = _progressFill.x + _progressFill.width;
			}
			else // KLUDGE to remove progress end if we are not at 100 %
				_progressEnd.RemoveFromParent();
		}

		/// <summary>
		/// Sizes the canvas to the control. Both texts span the width minus the 20-pixel side
		/// margins. The bar sits above the bottom margin with the label 3 pixels above it, and the
		/// message is centred in the space left above.
		/// </summary>
		internal void ScreenDimensionsUpdated()
		{
			_canvas.setBounds(0, 0, clientControl.Width, clientControl.Height);

			_messageText.x = SIDE_MARGIN;
			_messageText.width = _canvas.Width - 2 * SIDE_MARGIN;
			_progressText.x = SIDE_MARGIN;
			_progressText.width = _canvas.Width - 2 * SIDE_MARGIN;

			// For example, a canvas height of 320, a bar height of 20 and a label height of 16
			// give 320-20-20-16-20-20=224. A message 100 high then gets y=20+62=82.
			float availableHeight = (_canvas.Height - BOTTOM_MARGIN - _progressBackground.height) - _progressText.height - MIN_SPACING - TOP_MARGIN;
			float requiredHeight = _messageText.height;

			if (requiredHeight < availableHeight)
				_messageText.y = TOP_MARGIN + ((availableHeight - requiredHeight) / 2); // top margin, centered vertically
			else
				_messageText.y = TOP_MARGIN;

			// KLUDGE: should call bounds changed on messageText node, but it has to be already painting
			// now, make some public hook to update cached
			((MessageText)_messageText).cachedBounds = new System.Drawing.RectangleF(_messageText.x, _messageText.y, _messageText.width, _messageText.height);

			// The bar is centred horizontally.
			_progressBackground.x = (_canvas.width - _progressBackground.width) / 2;
			_progressBackground.y = _canvas.height - BOTTOM_MARGIN - _progressBackground.height;

			_progressMask.x = (_progressBackground.x - _progressMask.width) + 6;
			_progressMask.y = _progressBackground.y;

			// The fill sits one pixel below the top of the bar background.
			_progressFill.y = _progressBackground.y + 1;

			_progressText.y = _progressBackground.y - _progressText.height - 3;

			SetProgressMeter();
		}

		private void InitUI()
		{
			_canvas = new Canvas(null, "progress", CanvasType._internal);
			_canvas.background = new Brush(Constants.COLOR_BLACK);

			Color textColor = new Color(System.Drawing.Color.White);
			Font textFont = new WrappedTypes.Font("Segoe Condensed", FONT_SIZE, System.Drawing.FontStyle.Regular);

			_messageText = new MessageText();
			_messageText.editable = false;
			_messageText.focusable = false;
			_messageText.font = textFont;
			_messageText.textColor = textColor;

			_progressText = new Text();
			_progressText.editable = false;
			_progressText.focusable = false;
			_progressText.font = textFont;
			_progressText.textColor = textColor;
			_progressText.textAlignment = TextAlignment.center;

			// Each image is loaded from the store under a key that starts with UI/Common/.
			_progressBackground = new Image(ValsaVioControl.Store.BitmapItem(String.Format("{0}Progress-Background", UI_COMMON_KEY_BASE)));
			_progressMask = new Image(ValsaVioControl.Store.BitmapItem(String.Format("{0}Progress-Mask", UI_COMMON_KEY_BASE)));
			_progressFill = new Image(ValsaVioControl.Store.BitmapItem(String.Format("{0}Progress-Fill", UI_COMMON_KEY_BASE)));
			_progressEnd = new Image(ValsaVioControl.Store.BitmapItem(String.Format("{0}Progress-End", UI_COMMON_KEY_BASE)));

			_canvas.AddChild(_messageText);
			_canvas.AddChild(_progressText);
			_canvas.AddChild(_progressBackground);
			_canvas.AddChild(_progressFill);
			// The end image is not added here. SetProgressMeter adds it only at 100 percent.
			_canvas.AddChild(_progressMask);

			AddChild(_canvas);

			ScreenDimensionsUpdated();
		}

		// need this to cache the message text node bounds because the painting gets invalidated
		// when we change the text, but before the bounds of the canvas have been updated
		// so just turn off paint message until it gets the up to date value when we are ready to paint
		// alternative is to add a hook to Tile
		private class MessageText : Text
		{
			/// <summary>
			/// Stays empty until ScreenDimensionsUpdated assigns it. Paint skips the background
			/// while its height is 0.5 or less.
			/// </summary>
			private System.Drawing.RectangleF CachedBounds;

			public System.Drawing.RectangleF cachedBounds
			{
				set
				{
					CachedBounds = value;
				}
			}

			protected override void Paint(PPaintContext paintContext)
			{
				if (Brush != null && CachedBounds.Height > 0.5)
				{
					GARREREN.LORRILIO.PocketPiccolo.Util.Graphics2D g = paintContext.Graphics;
					// Fills from the cached rectangle rather than from the node's current bounds.
					g.FillRectangle(Brush, CachedBounds);
				}

				base.Paint(paintContext);
			}
		}
	}
		
	internal class ProgressView : View
	{
		private ProgressNode _node;
		/// <summary>
		/// A value of zero or less makes Leave finish immediately with no pause.
		/// </summary>
		private int _pauseOnExit;

		public ProgressView(ValsaVioControl clientControl)
			: base(clientControl)
		{
			_node = new ProgressNode(clientControl);
		}

		internal int PauseOnExit
		{
			set
			{
				_pauseOnExit = value;
			}
		}

		internal string ProgressLabel
		{
			set
			{
				_node.ProgressLabel = value;
			}
		}

		internal bool ShowPercentage
		{
			set
			{
				_node.ShowPercentage = value;
			}
		}

		internal int PercentComplete
		{
			set
			{
				_node.PercentComplete = value;
			}
		}

		internal bool RotateMessages
		{
			set
			{
				_node.RotateMessages = value;
			}
		}

		internal int RotateInterval
		{
			set
			{
				_node.RotateInterval = value;
			}
		}

		internal ArrayList Messages
		{
			set
			{
				_node.Messages = value;
			}
		}

		internal override void Go(View prevView)
		{
			base.Go(prevView);
			// The node goes onto the zoom space layer, and Go is reported finished at once, with
			// no transition.
			clientControl.ZoomSpaceLayer.AddChild(_node);

			base.GoActivityFinished(null);
		}

		internal override void Leave()
		{
			// always stop the rotate timer when leaving the progress view
			_node.RotateMessages = false;

			if (_pauseOnExit > 0)
			{
				// The pause runs as a scheduled activity. InTransition stays true and the activity
				// stays in clientControl.Activities until LeaveActivityFinished removes it.
				PActivity pa = new PActivity(_pauseOnExit);
				pa.ActivityFinished = new ActivityFinishedDelegate(LeaveActivityFinished);

				this.clientControl.InTransition = true;
				this.clientControl.Activities.Add(pa);

				clientControl.Root.ActivityScheduler.AddActivity(pa);
			}
			else
			{
				// Passing null tells LeaveActivityFinished that there is no activity to remove and
				// no transition flag to clear.
				LeaveActivityFinished(null);
			}
		}

		internal override void LeaveActivityFinished(PActivity activity)
		{
			_node.RemoveFromParent(); 
			
			if(activity != null)
			{
				clientControl.Activities.Remove(activity);
				clientControl.InTransition = false;
			}             
			
			base.LeaveActivityFinished(activity);
		}

		internal override void Return(View prevView)
		{
			base.Return (prevView);
			// Returning to the view also finishes at once.
			base.ReturnActivityFinished(null);
		}

		internal override void ScreenDimensionsUpdated()
		{
			base.ScreenDimensionsUpdated ();
			_node.ScreenDimensionsUpdated();
		}

		internal override void KeyDown(System.Windows.Forms.Keys key)
		{
			// do nothing--don't allow navigation during progress operations
		}

		/// <summary>
		/// The canvas belongs to ProgressNode, so these view-level canvas hooks are left empty.
		/// </summary>
		internal override void DeactivateCanvases()
		{

		}

		internal override void ActivateCanvases()
		{

		}

		internal override void UnloadCanvases()
		{

		}

		internal override void LoadCanvases()
		{

		}
	}
}
