/*
 * Builds a dialog that offers two choices, opening a sign-up page or going on to log in, laid out
 * inside the band that DialogNodeBase draws. The constructor calls InitUI. InitUI creates two
 * labels, two buttons and a disabled logo, adds them to the canvas, wires the click handlers, runs
 * the layout and gives focus to the create-account button. The layout stacks each label above its
 * button below TopLine, then centers the stack vertically in the band when it fits. The owning
 * view calls MoveUp, MoveDown and Enter from its key handling.
 */
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    internal class CreateAccountNode : DialogNodeBase 
    {
    	private const string UI_COMMON_KEY_BASE = "UI/Common/";
    	
    	private const int LABEL_FONT_SIZE = 12;
    	
    	/// <summary>
    	/// Moves both labels 4 pixels left of the create-account button's left edge, so they sit
    	/// slightly outdented from the buttons.
    	/// </summary>
    	private const int LABEL_LEFT_OFFSET = -4;
    	
    	private const int TOP_MARGIN = 4;
    	private const int BUTTON_SPACING = 2;
    	private const int GROUP_SPACING = 12;
    	

    	private Text _createAccountLabel;
    	
		private static readonly string _createAccount = "I'm new to Welreto:";

    	private Text _loginLabel;
    	
		private static readonly string _haveAccount = "I have a Welreto account:";
    	
        private Button _createAccountButton;

        private Button _loginButton;

        private Button _logo;        
    	
    	
        /// <summary>
        /// Passes a band that starts at 25% of canvas height and is 55% tall, in place of the base
        /// defaults.
        /// </summary>
        internal CreateAccountNode(ValsaVioControl clientControl) : base(clientControl, "createaccount", .25F, .55F)
        {
        	InitUI();
        }
    	
    	internal override void ScreenDimensionsUpdated()
		{
			base.ScreenDimensionsUpdated();
			
			// Centers the logo horizontally, and vertically in the space above the band's top
			// line.
			_logo.SetOffset((_canvas.Width - _logo.Width) / 2, (TopLine - _logo.Height) / 2);
			
			// Both labels take their x from the create-account button's width, so they stay
			// aligned even if the login bitmap has a different width.
			_createAccountLabel.x = ((_canvas.Width - _createAccountButton.Width) / 2) + LABEL_LEFT_OFFSET;
			_createAccountLabel.y = TopLine + TOP_MARGIN;
			_createAccountButton.SetOffset((_canvas.Width - _createAccountButton.Width) / 2, _createAccountLabel.y + _createAccountLabel.Height + BUTTON_SPACING);

			
	        _loginLabel.x = _createAccountLabel.x;
	        _loginLabel.y = _createAccountButton.y + _createAccountButton.Height + GROUP_SPACING;
			_loginButton.SetOffset((_canvas.Width - _loginButton.Width) / 2, _loginLabel.y + _loginLabel.Height + BUTTON_SPACING);
			
			
			// If TopLine is 100 and BottomLine is 300, totalHeight is 200. A stack from 104 to 204
			// gives ourHeight 100, so the label moves to 100 + (200 - 100) / 2 = 150. If the stack
			// is taller than the band, it keeps its top-anchored position at TopLine + 4.
			float totalHeight = BottomLine - TopLine;
			float ourHeight = _loginButton.y + _loginButton.Height - _createAccountLabel.y;
			
			if (ourHeight < totalHeight)
			{
				_createAccountLabel.y = TopLine + (totalHeight - ourHeight) / 2;
				_createAccountButton.y = _createAccountLabel.y + _createAccountLabel.Height + BUTTON_SPACING;
				
		        _loginLabel.y = _createAccountButton.y + _createAccountButton.Height + GROUP_SPACING;
				_loginButton.y = _loginLabel.y + _loginLabel.Height + BUTTON_SPACING;
			}
		}
    	
    	/// <summary>
    	/// base.InitUI must run first: it creates _canvas and the band paths, which the children
    	/// are added to and which TopLine reads during layout.
    	/// </summary>
    	protected override void InitUI()
    	{
    		base.InitUI();
    		
    		_createAccountLabel = new Text(_createAccount);
			_createAccountLabel.editable = false;
			_createAccountLabel.focusable = false;
			_createAccountLabel.textColor = new WrappedTypes.Color(Constants.COLOR_WHITE);
			_createAccountLabel.font = new WrappedTypes.Font("Segoe Condensed", LABEL_FONT_SIZE, FontStyle.Regular);

	        _loginLabel = new Text(_haveAccount);
			_loginLabel.editable = false;
			_loginLabel.focusable = false;
	        _loginLabel.textColor = new WrappedTypes.Color(Constants.COLOR_WHITE);
			_loginLabel.font = new WrappedTypes.Font("Segoe Condensed", LABEL_FONT_SIZE, FontStyle.Regular);
			
			ZZBitmap createFocused = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Create-Account-Button-Focused");
			ZZBitmap createNormal = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Create-Account-Button-Rest");
			_createAccountButton = new Button(ButtonType.simple, createNormal, createFocused, null);

			ZZBitmap loginFocused = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Login-Button-Focused");
			ZZBitmap loginNormal = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Login-Button-Rest");
			_loginButton = new Button(ButtonType.simple, loginNormal, loginFocused, null);
			
			ZZBitmap logo = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "logo");
			// The logo is a disabled button that carries only the third bitmap, so it displays an
			// image but does not act as a control.
			_logo = new Button(ButtonType.simple, null, null, logo);
			_logo.enabled = false;
			
			_canvas.AddChild(_createAccountLabel);
			_canvas.AddChild(_loginLabel);
			_canvas.AddChild(_createAccountButton);
			_canvas.AddChild(_loginButton);
			_canvas.AddChild(_logo);

			_createAccountButton.onClick += createButton_onClick;
			_loginButton.onClick += loginButton_onClick;
			
			// Layout runs only after every element exists, because it reads their widths and
			// heights.
			ScreenDimensionsUpdated();

			_createAccountButton.requestFocus();
    	}
    	
		private void createButton_onClick(ClientEventArgs args)
		{
			// During a view transition the click is queued with its arguments and handled later,
			// rather than dropped.
			if (clientControl.InTransition) { clientControl.QueueEvent(createButton_onClick, args); return; }
			
			if (!(clientControl.ActiveView is CreateAccountView)) return;
			
			// After the sign-up page opens in the browser, focus moves to the login button so the
			// next Enter continues to login.
			ClientUtil.LaunchBrowser(ClientUtil.CalculateCorpWebUrl("/account/signup"), false);
			
			_loginButton.requestFocus();
		}
    	
		private void loginButton_onClick(ClientEventArgs args)
		{
			if (clientControl.InTransition) { clientControl.QueueEvent(loginButton_onClick, args); return; }
			
			if (!(clientControl.ActiveView is CreateAccountView)) return;
			
    		clientControl.AccountCreated();
		}
    	
    	internal void MoveUp()
    	{
    		ToggleButtons();
    	}
    	
    	internal void MoveDown()
    	{
    		ToggleButtons();
    	}
    	
    	/// <summary>
    	/// Up and Down both call this, because with two buttons either direction means "the other
    	/// one". If focus is on neither button, nothing changes.
    	/// </summary>
    	private void ToggleButtons()
    	{
    		if (_focus == _loginButton) _createAccountButton.requestFocus();
    		else if (_focus == _createAccountButton) _loginButton.requestFocus();
    	}
    	
    	internal void Enter()
    	{
			// Enter clicks whatever drawable currently has focus and does nothing when focus is
			// null.
			if (_focus != null) _focus.doClick();
    	}
    }
}
