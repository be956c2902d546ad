/*
 * Builds the full-screen agreement screen: a black canvas holding two blocks of text read from
 * ClientStore keys, three focusable link texts, and accept and decline image buttons.
 * ScreenDimensionsUpdated lays these out and must run again when the control is resized. The node
 * also acts as a focus manager, tracking one focused drawable that the key methods, driven by
 * EULAView, move through a fixed grid. Accept and decline clicks are queued while the control is
 * in transition and only take effect while an EULAView is active; decline first asks for
 * confirmation through a pushed MessageView.
 */
using System.Windows.Forms;
using System.Drawing;

using ValsaVio.Client;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	internal class EULANode : GARREREN.LORRILIO.PocketPiccolo.PNode, IFocusManager
	{
        #region Text Consts

        private const string UI_COMMON_KEY_BASE = "UI/Common/";

        /// <summary>
        /// One size, used for the header, plain and link fonts.
        /// </summary>
        private const int    FONT_SIZE          = 10;

        /// <summary>
        /// Layout spacing in canvas units, used by ScreenDimensionsUpdated.
        /// </summary>
        private const int    SIDE_MARGIN        = 5;
        private const int    TOP_MARGIN         = 2;
        private const int    BOTTOM_MARGIN      = 0;

        private const int    BUTTON_SPACING     = 8;
        private const int    TEXT_SPACING       = 6;

		#endregion

		#region Instance Variables
		
        private Canvas       _canvas;
        
        private Text         _eulaText1;
        private Text         _eulaText2;
        private Text         _termsLink;
        private Text         _privacyLink;
        private Text         _eulaLink;
        
        private Button       _acceptButton;
        private Button       _declineButton;

        /// <summary>
        /// The drawable that currently has focus, or null. It only changes through SetFocus.
        /// </summary>
        Drawable _focus;

        private ValsaVioControl _clientControl;

        #endregion Instance Variables

        internal EULANode(ValsaVioControl clientControl)
		{
            _clientControl = clientControl;
            InitUI();
		}

        internal ValsaVioControl clientControl
        {
            get { return _clientControl; }
        }

        internal void ScreenDimensionsUpdated()
        {
            // The canvas always covers the whole control.
            _canvas.setBounds(0, 0, clientControl.Width, clientControl.Height);

            _eulaText1.x     = SIDE_MARGIN;
            // The two text blocks get a fixed width inside the side margins. The links keep their
            // own measured widths.
            _eulaText1.width = _canvas.Width - SIDE_MARGIN*2;

            _eulaText2.x     = SIDE_MARGIN;
            _eulaText2.width = _canvas.Width - SIDE_MARGIN*2;

            // The three links are centred as one row with TEXT_SPACING between them. Example: on a
            // width of 240 with link widths of 60, 70 and 50, the row is 192 wide, so the links
            // start at x = 24, 90 and 166.
            float linkLegth = _termsLink.width + _privacyLink.width + _eulaLink.width + 2 * TEXT_SPACING;
            _termsLink.x     = (_canvas.Width - linkLegth)/2;
            _privacyLink.x   = _termsLink.x + _termsLink.width + TEXT_SPACING;
            _eulaLink.x      = _privacyLink.x + _privacyLink.width + TEXT_SPACING;

            // The buttons sit on the bottom edge, with BUTTON_SPACING split around the centre
            // line: accept ends 4 units left of centre and decline starts 4 units right of it.
            // Both use the accept button's height for their y position.
            _acceptButton.SetOffset( _canvas.Width/2 - _acceptButton.Width - BUTTON_SPACING/2, _canvas.Height - _acceptButton.Height - BOTTOM_MARGIN);
            _declineButton.SetOffset(_canvas.Width/2                                    + BUTTON_SPACING/2, _canvas.Height - _acceptButton.Height - BOTTOM_MARGIN);

            // bottomLine is the vertical space above the taller button.
            float bottomLine = _canvas.Height - TOP_MARGIN - BOTTOM_MARGIN - ((_acceptButton.height>_declineButton.height) ? _acceptButton.height : _declineButton.height);
            float height     = _eulaText1.height + TEXT_SPACING + _eulaText2.height + TEXT_SPACING + _termsLink.height;

            // A text stack that fits is centred in that space. Example: bottomLine 278 and a stack
            // of 150 put the first block at y = 2 + 64 = 66. A stack that does not fit is pinned
            // to the top margin and runs down past bottomLine.
            if ( height < bottomLine )
                _eulaText1.y = TOP_MARGIN +  (bottomLine-height)/2;
            else
                _eulaText1.y = TOP_MARGIN;

            _eulaText2.y  = _eulaText1.y  + _eulaText1.height  + TEXT_SPACING;
            _termsLink.y  = _eulaText2.y  + _eulaText2.height  + TEXT_SPACING;
            _privacyLink.y = _termsLink.y;
            _eulaLink.y    = _privacyLink.y;
        }

		private void InitUI()
		{
			// Every element below hangs off this canvas, so resizing only has to reposition
			// children inside it.
			_canvas = new Canvas(null, "eula", CanvasType._internal);
			_canvas.background = new Client.WrappedTypes.Brush(Constants.COLOR_BLACK);

			Client.WrappedTypes.Color _transparent = new Client.WrappedTypes.Color(System.Drawing.Color.Transparent);
			Client.WrappedTypes.Color _white       = new Client.WrappedTypes.Color(System.Drawing.Color.White);
			Client.WrappedTypes.Color _green       = new Client.WrappedTypes.Color(150,200,0);

			Client.WrappedTypes.Font  _linkFont    = new Client.WrappedTypes.Font("Segoe Condensed", FONT_SIZE, FontStyle.Underline);
			Client.WrappedTypes.Font  _plainFont   = new Client.WrappedTypes.Font("Segoe Condensed", FONT_SIZE, FontStyle.Regular);
			Client.WrappedTypes.Font  _headerFont  = new Client.WrappedTypes.Font("Segoe Condensed", FONT_SIZE, FontStyle.Bold);
	
			// Create all the agreement text from the files:
			IStorageProvider iResult = ClientStore._Root.OpenKey("/service-agreement/eula1");
			// Each text is the string form of a stored value under /service-agreement, in order:
			// header, body, then the three link captions.
			_eulaText1 = new Text(iResult.Value.ToString());
			_eulaText1.editable  = false;
			_eulaText1.focusable = false;  
			_eulaText1.font      = _headerFont;
            _eulaText1.textColor = _white;

			iResult = ClientStore._Root.OpenKey("/service-agreement/eula2");
			_eulaText2 = new Text(iResult.Value.ToString());
            _eulaText2.editable  = false;
			_eulaText2.focusable = false;   
			_eulaText2.font      = _plainFont;
            _eulaText2.textColor = _white;

			iResult = ClientStore._Root.OpenKey("/service-agreement/eula3");
			_termsLink = new Text(iResult.Value.ToString());
			_termsLink.editable          = false;
			_termsLink.focusable         = true;  
			_termsLink.font              = _linkFont;
			_termsLink.textColor         = _white;
            _termsLink.focusedTextColor  = _green;  
			_termsLink.focusedBorderColor= _transparent;
			// A focused link's background matches the canvas, so focus shows only as the green
			// text colour.
			_termsLink.focusedBackground = _canvas.background;  
			// Link clicks are handled by the control, not by this node.
			_termsLink.onClick += new ClientEventHandler(clientControl.termsLink_onClick);

			iResult = ClientStore._Root.OpenKey("/service-agreement/eula4");
			_privacyLink = new Text(iResult.Value.ToString());
			_privacyLink.editable          = false;
			_privacyLink.focusable         = true;  
			_privacyLink.font              = _linkFont;
			_privacyLink.textColor         = _white;
			_privacyLink.focusedTextColor  = _green; 
			_privacyLink.focusedBorderColor= _transparent;
			_privacyLink.focusedBackground = _canvas.background;   
			_privacyLink.onClick += new ClientEventHandler(clientControl.privacyLink_onClick);

			iResult = ClientStore._Root.OpenKey("/service-agreement/eula5");
			_eulaLink = new Text(iResult.Value.ToString());
			_eulaLink.editable          = false;
			_eulaLink.focusable         = true;  
			_eulaLink.font              = _linkFont;
			_eulaLink.textColor         = _white;
			_eulaLink.focusedTextColor  = _green; 
			_eulaLink.focusedBorderColor= _transparent;
			_eulaLink.focusedBackground = _canvas.background;
			_eulaLink.onClick += new ClientEventHandler(clientControl.eulaLink_onClick);
			
			// Create buttons:
			ZZBitmap acceptFocusBitmap = ValsaVioControl.Store.BitmapItem("UI/Common/Accept-Button-Focused");
			ZZBitmap acceptRestBitmap  = ValsaVioControl.Store.BitmapItem("UI/Common/Accept-Button-Rest");
			// The buttons get rest and focused bitmaps only; no disabled bitmap is passed.
			_acceptButton = new Button(ButtonType.simple,acceptRestBitmap,acceptFocusBitmap,null);

			ZZBitmap declineFocusBitmap = ValsaVioControl.Store.BitmapItem("UI/Common/Decline-Button-Focused");
			ZZBitmap declineRestBitmap  = ValsaVioControl.Store.BitmapItem("UI/Common/Decline-Button-Rest");
			_declineButton = new Button(ButtonType.simple,declineRestBitmap,declineFocusBitmap,null);

			// Build structure:
			_canvas.AddChild(_eulaText1);
			_canvas.AddChild(_eulaText2);
			_canvas.AddChild(_termsLink);
			_canvas.AddChild(_privacyLink);
			_canvas.AddChild(_eulaLink);
			_canvas.AddChild(_acceptButton);
            _canvas.AddChild(_declineButton);
			
			// The canvas is attached only after all its children are added.
			AddChild(_canvas);

			// Set callbacks:
			_acceptButton.onClick += new ClientEventHandler(acceptButton_onClick);
			_declineButton.onClick += new ClientEventHandler(declineButton_onClick);

            // Runs the first layout once every element exists. The link widths it reads come from
            // the texts created above.
            ScreenDimensionsUpdated();

            // Decline starts with focus, so an early Enter opens the confirmation instead of
            // accepting.
            _declineButton.requestFocus();
	    }

		// EVENTS

		internal void declineButton_onClick(ClientEventArgs args)
		{
		    // During a transition the click is queued with its args and retried later.
		    if (_clientControl.InTransition)
	            clientControl.QueueEvent(new ClientEventHandler(declineButton_onClick), args);
	        else
	        {
	            // Ignores clicks once another view, such as the confirmation message, is on top.
	            if (!(_clientControl.ActiveView is EULAView))
	                return;

                // Asks for confirmation with Yes and No buttons. The answer arrives in
                // confirm_acknowledged.
                MessageView mv = new MessageView( _clientControl,
                                                  _confirmation,
                                                  new MessageView.MessageAcknowledged(confirm_acknowledged));
                mv.AddButton( MessageView.ButtonTypes.Yes, true  );
                mv.AddButton( MessageView.ButtonTypes.No,  false );
                
                clientControl.PushView(mv);
            }
		}

		internal void confirm_acknowledged(object sender, MessageView.ButtonTypes button )
		{
		    // The message view is popped before acting, so EULADeclined runs with the agreement
		    // view active again.
		    clientControl.PopView();

		    switch (button )
		    {
		        case MessageView.ButtonTypes.Yes:
		            clientControl.EULADeclined();
		            break;
		        // No simply leaves the agreement screen showing.
		        case MessageView.ButtonTypes.No:
		            // do nothing
		            break;
		    }
		}

		internal void acceptButton_onClick(ClientEventArgs args)
		{
	        if (_clientControl.InTransition)
	            clientControl.QueueEvent(new ClientEventHandler(acceptButton_onClick), args);
	        else
	        {
	            if (!(_clientControl.ActiveView is EULAView))
	                return;

                // Accepting needs no confirmation, unlike declining.
                clientControl.EULAAccepted();
            }
		}

		// FOCUS AND NAVIGATION

		public Drawable Focus
		{
			get { return this._focus; }
			// Assigning Focus goes through SetFocus, so the lost and gained notifications always
			// fire.
			set { this.SetFocus( value); }
		}

		private void SetFocus( Drawable newFocus)
		{
			// Setting the same drawable again sends no notifications.
			if ( _focus == newFocus )
				return;

			Drawable old = _focus;

			// The field is updated before the callbacks run, so OnFocusLost and OnFocusGained see
			// the new focus.
			_focus = newFocus;

			if ( old != null )
				old.OnFocusLost();
		
			if (newFocus != null)
				newFocus.OnFocusGained();
		}

		internal void Press1()
		{
			// Goes through the same click handler as a real click, including the transition queue
			// and the active-view check.
			_acceptButton.doClick();
		}

		internal void Press2()
		{
			_declineButton.doClick();
		}

		internal void MoveLeft()
		{
			// Left and right swap between the two buttons. Among the links, Left cycles terms →
			// eula → privacy → terms. A null or unlisted focus stays where it is.
			if ( _focus == _acceptButton )
				_declineButton.requestFocus();
			else if ( _focus == _declineButton )
				_acceptButton.requestFocus();
			else if ( _focus == _termsLink )
				_eulaLink.requestFocus();
			else if ( _focus == _privacyLink )
				_termsLink.requestFocus();
			else if ( _focus == _eulaLink )
				_privacyLink.requestFocus();
		}

		internal void MoveRight()
		{
			// Among the links, Right cycles the other way: terms → privacy → eula → terms.
			if ( _focus == _acceptButton )
				_declineButton.requestFocus();
			else if ( _focus == _declineButton )
				_acceptButton.requestFocus();
			else if ( _focus == _termsLink )
				_privacyLink.requestFocus();
			else if ( _focus == _privacyLink )
				_eulaLink.requestFocus();
			else if ( _focus == _eulaLink )
				_termsLink.requestFocus();
		}

		internal void MoveUp()
		{
			// Up and Down give the same moves. Accept goes to terms and decline to eula. Terms
			// goes to accept, while privacy and eula go to decline.
			if ( _focus == _acceptButton )
				_termsLink.requestFocus();
			else if ( _focus == _declineButton )
				_eulaLink.requestFocus();
			else if ( _focus == _termsLink )
				_acceptButton.requestFocus();
			else if ( _focus == _privacyLink )
				_declineButton.requestFocus();
			else if ( _focus == _eulaLink )
				_declineButton.requestFocus();
		}

		internal void MoveDown()
		{
			if ( _focus == _acceptButton )
				_termsLink.requestFocus();
			else if ( _focus == _declineButton )
				_eulaLink.requestFocus();
			else if ( _focus == _termsLink )
				_acceptButton.requestFocus();
			else if ( _focus == _privacyLink )
				_declineButton.requestFocus();
			else if ( _focus == _eulaLink )
				_declineButton.requestFocus();
		}

		internal void Enter()
		{
			// Clicks whatever is focused, link or button; does nothing when focus is null.
			if ( _focus != null )
				_focus.doClick();
		}

		/// <summary>
		/// The line break splits the prompt over two lines in the message view.
		/// </summary>
		private static readonly string _confirmation = "Are you sure that you want to\ndecline this agreement?";
	}
}
