/*
 * Builds and runs the login dialog: a title, email and password fields, a lost-password link, and
 * OK/Cancel image buttons laid out around the base dialog's TopLine and BottomLine. LoginView
 * turns key presses into the navigation and press methods here. Each click or change handler first
 * defers itself if the control is mid-transition, and otherwise acts only while a LoginView is the
 * active view. The real password is kept in _password while the field shows only asterisks. OK
 * pushes a waiting dialog and starts a network login service, whose completion callback pops it
 * and then either finishes login or shows an error dialog that reports back here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;


using ValsaVio.Diagnostics;
using ValsaVio.Client.WrappedTypes;

using ValsaVio.Client.Network;

using Color = ValsaVio.Client.WrappedTypes.Color;
using Font = ValsaVio.Client.WrappedTypes.Font;

namespace ValsaVio.Client
{
    internal class LoginNode : DialogNodeBase
    {
        /// <summary>
        /// Prefix of the bitmap store keys for the shared button images; each key appends a button
        /// name and state to it.
        /// </summary>
        private const string UI_COMMON_KEY_BASE = "UI/Common/";

        private const int TITLE_FONT_SIZE = 11;
        private const int TEXT_FONT_SIZE = 9;
        private const int LINK_FONT_SIZE = 10;
        /// <summary>
        /// Negative, so the title sits 25 units above TopLine rather than below it.
        /// </summary>
        private const int TITLE_MARGIN = -25;
        private const int TOP_MARGIN = 8;
        private const int TITLE_SPACING = 8;
        private const int TEXT_SPACING = 10;
        private const int BUTTON_SPACING = 8;
        private const int TEXT_WIDTH = 220;
        private const int TEXT_HEIGHT = 29;

        /// <summary>
        /// Display strings; _usernamePrompt and _passwordPrompt double as placeholder text, and a
        /// field whose content still equals its prompt counts as empty.
        /// </summary>
        internal static readonly string _title = "Login to your account:";
        internal static readonly string _usernamePrompt = "Your Welreto account email address";
        internal static readonly string _passwordPrompt = "Your password";
        internal static readonly string _incorrectCredentials = "Your email or password\nare incorrect\n\nPlease try again";
        internal static readonly string _serverUnavailable = "There was a problem\ncontacting the server\n\nPlease try again";
        internal static readonly string _forgotPassword = "I forgot my password";
        internal static readonly string _waiting = "Logging in...";

        private Text _titleText;
        private Text _loginText;
        private Text _passwdText;
        private Text _forgotText;
        private Button _okButton;
        private Button _cancelButton;
        /// <summary>
        /// Holds the typed password in clear while the field shows asterisks; it equals
        /// _passwordPrompt until something is typed.
        /// </summary>
        private string _password;

        internal LoginNode(ValsaVioControl clientControl)
            : base(clientControl, "login", 0.25f, 0.55f)
        {
            // Starting from the prompt lets okButton_onClick and passwdText_onChange treat the
            // password as not yet entered.
            _password = _passwordPrompt;
            InitUI();
        }

        internal override void ScreenDimensionsUpdated()
        {
            base.ScreenDimensionsUpdated();
            // The title and both fields are centred horizontally; the fields first go just below
            // TopLine and are re-centred vertically below if they fit.
            _titleText.x = (_canvas.Width - _titleText.width) / 2;
            _titleText.y = TopLine + TITLE_MARGIN;
            _loginText.setBounds((_canvas.Width - TEXT_WIDTH) / 2, TopLine + TOP_MARGIN, TEXT_WIDTH, TEXT_HEIGHT);
            _passwdText.setBounds((_canvas.Width - TEXT_WIDTH) / 2, _loginText.y + _loginText.height + TEXT_SPACING, TEXT_WIDTH, TEXT_HEIGHT);
            // Buttons are centred on BottomLine, so the upper half of the taller one eats into the
            // space between the lines. Example: TopLine 100, BottomLine 200 and button height 40
            // leave 80; the field block is 29 + 10 + 29 = 68, so the login field moves to 106 and
            // the password field to 145.
            float totalBtnSpacingSpace = ((BottomLine - TopLine) - (Math.Max(_okButton.height, _cancelButton.height) / 2));
            float totalTextSpacingSpace = _loginText.height + TEXT_SPACING + _passwdText.height;
            if (totalTextSpacingSpace < totalBtnSpacingSpace)
            {
                _loginText.y = TopLine + ((totalBtnSpacingSpace - totalTextSpacingSpace) / 2);
                _passwdText.y = _loginText.y + _loginText.height + TEXT_SPACING;
            }
            // The link is centred in the strip between BottomLine and the bottom of the canvas.
            _forgotText.x = (_canvas.Width - _forgotText.width) / 2;
            _forgotText.y = BottomLine + (_canvas.height - BottomLine - _forgotText.height) / 2;
            // OK ends 4 units left of centre and Cancel starts 4 units right of it, leaving an
            // 8-unit gap; both are vertically centred on BottomLine.
            _okButton.SetOffset((_canvas.Width / 2.0f) - (_okButton.Width + 4), BottomLine - (_okButton.Height / 2.0f));
            _cancelButton.SetOffset((float)_canvas.Width / 2.0f + 4, BottomLine - (_cancelButton.Height / 2.0f));

            //Make sure the textbox resizes properly in the event that the keyboard is currently displayed.
            if(_loginText.Editing)
            {
                _loginText.Editing = false;
                _loginText.Editing = true;
            }

            if(_passwdText.Editing)
            {
                _passwdText.Editing = false;
                _passwdText.Editing = true;
            }
        }

        protected override void InitUI()
        {
            // Base setup runs first because the children below are added to _canvas and the link
            // copies _canvas.background.
            base.InitUI();
            Color transparent = new Color(System.Drawing.Color.Transparent);
            Color white = new Color(System.Drawing.Color.White);
            Color welretoGreen = new Color(150, 200, 0);
            Font linkFont = new Font("Segoe Condensed", LINK_FONT_SIZE, FontStyle.Underline);
            _titleText = new Text(_title);
            _titleText.editable = false;
            _titleText.focusable = false;
            _titleText.textColor = new Color(Constants.COLOR_GREY);
            _titleText.font = new Font("Segoe Condensed", TITLE_FONT_SIZE, FontStyle.Regular);
            // LoginText forwards up/down focus moves from inside a field to MoveUp and MoveDown.
            _loginText = new LoginText(_usernamePrompt, this);
            _loginText.editable = true;
            _loginText.focusable = true;
            _loginText.font = new Font("Segoe Condensed", TEXT_FONT_SIZE, FontStyle.Regular);
            
            _passwdText = new LoginText(_passwordPrompt, this);
            _passwdText.editable = true;
            _passwdText.focusable = true;
            _passwdText.font = new Font("Segoe Condensed", TEXT_FONT_SIZE, FontStyle.Regular);
            // Only the password field is watched, so its typed characters can be swapped for
            // asterisks.
            _passwdText.onChange += new ClientEventHandler(passwdText_onChange);

            _forgotText = new Text(_forgotPassword);
            _forgotText.editable = false;
            _forgotText.focusable = true;
            _forgotText.font = linkFont;
            _forgotText.textColor = white;
            // On focus the link only changes its text colour, because the border is transparent
            // and the background matches the canvas.
            _forgotText.focusedTextColor = welretoGreen;
            _forgotText.focusedBorderColor = transparent;
            _forgotText.focusedBackground = _canvas.background;
            _forgotText.onClick += new ClientEventHandler(forgotText_onClick);

            _loginText.clientControl = clientControl;
            _passwdText.clientControl = clientControl;
            // Each button gets a rest bitmap and a focused bitmap from the shared store.
            ZZBitmap okFocused = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Ok-Button-Focused");
            ZZBitmap okRest = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Ok-Button-Rest");
            _okButton = new Button(ButtonType.simple, okRest, okFocused, null);
            ZZBitmap cancelFocused = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Cancel-Button-Focused");
            ZZBitmap cancelRest = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Cancel-Button-Rest");
            _cancelButton = new Button(ButtonType.simple, cancelRest, cancelFocused, null);
            _canvas.AddChild(_titleText);
            _canvas.AddChild(_loginText);
            _canvas.AddChild(_passwdText);
            _canvas.AddChild(_okButton);
            _canvas.AddChild(_cancelButton);
            _canvas.AddChild(_forgotText);

            // These ids let focusAfterUseId chain focus from the email field to the password field
            // and then to OK.
            _passwdText.id = "password";
            _okButton.id = "ok";
            _loginText.focusAfterUseId = _passwdText.id;
            _passwdText.focusAfterUseId = _okButton.id;
            _okButton.onClick += new ClientEventHandler(okButton_onClick);
            _cancelButton.onClick += new ClientEventHandler(cancelButton_onClick);
            // Layout runs only after every child exists, since ScreenDimensionsUpdated reads all
            // of them.
            ScreenDimensionsUpdated();
            _loginText.requestFocus();
        }

        /// <summary>
        /// Every click and change handler here uses the same guard: during a view transition the
        /// event is queued through clientControl and replayed later, and while another view such as
        /// the waiting or error dialog is on top, the event is dropped.
        /// </summary>
        internal void forgotText_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(forgotText_onClick), args);
                return;
            }

            if (!(clientControl.ActiveView is LoginView))
            {
                return;
            }

            // Opens the lost-password page, at the address built by
            // ClientUtil.CalculateCorpWebUrl, in the browser.
            ClientUtil.LaunchBrowser(ClientUtil.CalculateCorpWebUrl("/account/lost_password"), false);
            return;
        }

        private void passwdText_onChange(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(passwdText_onChange), args);
                return;
            }

            if (!(clientControl.ActiveView is LoginView))
            {
                return;
            }

            Text passwdText = args.sender as Text;
            // Text equal to the prompt means nothing has been typed, and the prompt is left as it
            // is.
            if(passwdText.text != _passwordPrompt)
            {
                // Each asterisk that still falls within the length of the previous password stands
                // for that earlier character, and any other character is new input. Example: old
                // password "ab" and field text "**c" rebuild to "abc", and the field becomes
                // "***"; deleting one asterisk from "***" gives "**", which keeps "ab" by
                // position.
                string oldPassword = (_password == _passwordPrompt) ? string.Empty : _password;
                char[] chars = passwdText.text.ToCharArray();
                for(int i = 0; i < chars.Length; i++)
                {
                    if((chars[i] == '*') && (i < oldPassword.Length))
                    {
                        chars[i] = oldPassword[i];
                    }
                }
                _password = new string(chars);
                string masked = new string('*', _password.Length);
                // If assigning the text raises onChange again, the masked string maps back to the
                // same password and no further write happens.
                if(passwdText.text != masked)
                {
                    passwdText.text = masked;
                }
            }
        }

        internal void cancelButton_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(cancelButton_onClick), args);
                return;
            }
            if (!(clientControl.ActiveView is LoginView))
            {
                return;
            }
            clientControl.LoginCanceled();
        }

        internal void okButton_onClick(ClientEventArgs args)
        {
            if ( clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(okButton_onClick), args);
                return;
            }
            if (!(clientControl.ActiveView is LoginView))
            {
                return;
            }

            // A field still showing its prompt counts as empty, so focus goes to that field
            // instead of logging in.
            if (_loginText.text == _usernamePrompt)
            {
                _loginText.requestFocus();
                return;
            }

            if(_password == _passwordPrompt)
            {
                _passwdText.requestFocus();
                return;
            }

            // The waiting dialog has no callback and no buttons; login_complete removes it.
            MessageView waitingDialog = new MessageView(clientControl, _waiting, null);
            clientControl.PushView(waitingDialog);

            // StartUIQueue here is matched by StopUIQueue in login_complete.
            AppState.StartUIQueue();
            // The service carries the email text and the clear password from _password, and
            // reports back through login_complete once the service manager has run it.
            ValsaVio.Client.Network.IProcessMessages service = new ValsaVio.Client.Network.LoginService(_loginText.text, _password, new ValsaVio.Client.Network.LoginService.LoginCompleted(login_complete));
            ValsaVio.Client.Network.Network.GetDefaultServiceManager().AddService(service);
        }

        private void login_complete(object sender, ValsaVio.Client.Network.LoginService.LoginCompletedArgs args)
        {
            // Pops the waiting dialog pushed by okButton_onClick before deciding what to show
            // next.
            clientControl.PopView();
            AppState.StopUIQueue();

            MessageView errorView = null;
            // Only status 200 finishes login and only 401 is treated as wrong credentials; every
            // other status shows the server-unavailable message.
            switch(args.Status)
            {
                case HttpStatusCode.OK:
                    clientControl.LoginComplete();
                    break;

                case HttpStatusCode.Unauthorized:
                    // Ok is focused by default, and Cancel lets the user abandon login from the
                    // error dialog.
                    errorView = new MessageView(clientControl, _incorrectCredentials, new MessageView.MessageAcknowledged(unauthorized_acknowledged));
                    errorView.AddButton(MessageView.ButtonTypes.Ok, true);
                    errorView.AddButton(MessageView.ButtonTypes.Cancel, false);
                    clientControl.PushView(errorView);
                    break;

                default:
                    errorView = new MessageView(clientControl, _serverUnavailable, new MessageView.MessageAcknowledged(unavailable_acknowledged));
                    errorView.AddButton(MessageView.ButtonTypes.Ok, true);
                    clientControl.PushView(errorView);
                    break;
            }
        }

        /// <summary>
        /// These dialogs have a callback, so their buttons do not pop themselves, and each
        /// acknowledgement handler pops the dialog first.
        /// </summary>
        internal void unauthorized_acknowledged(object sender, MessageView.ButtonTypes button)
        {
            clientControl.PopView();
            switch (button)
            {
                case MessageView.ButtonTypes.Ok:
                    _loginText.requestFocus();
                    break;

                default:
                    // Any button other than Ok goes through the Cancel button's click handler, the
                    // same path as pressing Cancel on the login screen.
                    _cancelButton.doClick();
                    break;
            }
        }

        internal void unavailable_acknowledged(object sender, MessageView.ButtonTypes button)
        {
            clientControl.PopView();
            // Focus lands on OK so a retry takes a single press.
            _okButton.requestFocus();
        }

        /// <summary>
        /// Left and Right both swap focus between OK and Cancel; with focus anywhere else they do
        /// nothing.
        /// </summary>
        internal void MoveLeft()
        {
            if (_focus == _okButton)
            {
                _cancelButton.requestFocus();
            }
            else if (_focus == _cancelButton)
            {
                _okButton.requestFocus();
            }
        }

        internal void MoveRight()
        {
            if (_focus == _okButton)
            {
                _cancelButton.requestFocus();
            }
            else if (_focus == _cancelButton)
            {
                _okButton.requestFocus();
            }
        }

        /// <summary>
        /// The vertical order is email, password, the OK/Cancel row, then the link, wrapping at
        /// both ends; Up from either button goes to the password field.
        /// </summary>
        internal void MoveUp()
        {
            if (_focus == _loginText)
            {
                _forgotText.requestFocus();
            }
            else if (_focus == _passwdText)
            {
                _loginText.requestFocus();
            }
            else if (_focus == _okButton)
            {
                _passwdText.requestFocus();
            }
            else if (_focus == _cancelButton)
            {
                _passwdText.requestFocus();
            }
            else if (_focus == _forgotText)
            {
                _okButton.requestFocus();
            }
        }

        /// <summary>
        /// Down from either button reaches the link, and Down from the link wraps to the email
        /// field.
        /// </summary>
        internal void MoveDown()
        {
            if (_focus == _loginText)
            {
                _passwdText.requestFocus();
            }
            else if (_focus == _passwdText)
            {
                _okButton.requestFocus();
            }
            else if (_focus == _okButton)
            {
                _forgotText.requestFocus();
            }
            else if (_focus == _cancelButton)
            {
                _forgotText.requestFocus();
            }
            else if (_focus == _forgotText)
            {
                _loginText.requestFocus();
            }
        }

        /// <summary>
        /// Digit shortcuts are ignored while a field is being edited, so 1 and 2 can be typed into
        /// it.
        /// </summary>
        internal void Press1()
        {
            if ((_loginText.Editing) || (_passwdText.Editing))
            {
                return;
            }

            _okButton.doClick();
        }

        internal void Press2()
        {
            if ((_loginText.Editing) || (_passwdText.Editing))
            {
                return;
            }

            _cancelButton.doClick();
        }

        /// <summary>
        /// _focus is the inherited focused widget, and Enter clicks whichever widget it is; when it
        /// is null nothing happens.
        /// </summary>
        internal void Enter()
        {
            if (_focus != null)
            {
                _focus.doClick();
            }
        }

        /// <summary>
        /// A text field that hands vertical focus moves to the owning dialog, so arrow keys inside
        /// a field follow the same order as MoveUp and MoveDown.
        /// </summary>
        private class LoginText : Text
        {
            private LoginNode _node;

            public LoginText(string t, LoginNode node)
                : base(t)
            {
                _node = node;
            }

            protected override void MoveFocusUp()
            {
                _node.MoveUp();
            }

            protected override void MoveFocusDown()
            {
                _node.MoveDown();
            }
        }
    }
}
