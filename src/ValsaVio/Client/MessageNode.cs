/*
 * Lays out a modal message dialog, with the message text centred between TopLine and BottomLine
 * and up to two image buttons centred on BottomLine. MessageView creates it with the message and
 * an optional callback, then calls AddButton for each button, and every addition reruns the
 * layout. The key methods move focus between the buttons and click them. A click reports the
 * pressed button type to the callback, which must close the dialog itself, or pops the view when
 * there is no callback.
 */
using System.Drawing;
using System.Windows.Forms;

using ValsaVio.Diagnostics;
using ValsaVio.Client.WrappedTypes;

using Color = ValsaVio.Client.WrappedTypes.Color;
using Font = ValsaVio.Client.WrappedTypes.Font;

namespace ValsaVio.Client
{
    internal class MessageNode : DialogNodeBase
    {
        private const string UI_COMMON_KEY_BASE = "UI/Common/";

        private const int MAX_BUTTONS = 2;
        private const int FONT_SIZE = 10;
        private const int SIDE_MARGIN = 5;
        private const int TOP_MARGIN = 5;
        private const int BOTTOM_MARGIN = 5;
        private const int BUTTON_SPACING = 8;

        /// <summary>
        /// _view is passed back to the callback as the sender; _buttons fills from index 0, and
        /// _buttonCount counts the used slots.
        /// </summary>
        private View _view;
        private Button[] _buttons;
        private int _buttonCount;
        /// <summary>
        /// Index of the focused button, or -1 when no button has been focused yet.
        /// </summary>
        private int _buttonFocus;
        /// <summary>
        /// Height of the tallest button so far; it stays zero until a button is added, which gives
        /// the message the full space.
        /// </summary>
        private float _buttonHeight;
        private MessageView.MessageAcknowledged _callback;
        private Text _messageText;

        internal MessageNode(ValsaVioControl clientControl, View view, string message, MessageView.MessageAcknowledged callback)
            : base(clientControl, "message")
        {
            // These fields are set before InitUI because its layout pass reads _buttonCount and
            // _buttonHeight.
            _view = view;
            _callback = callback;
            _buttons = new Button[MAX_BUTTONS];
            _buttonCount = 0;
            _buttonFocus = -1;
            _buttonHeight = 0;
            InitUI(message);
        }

        internal override void ScreenDimensionsUpdated()
        {
            base.ScreenDimensionsUpdated();
            // With no buttons nothing is placed; two buttons sit 4 units either side of centre,
            // and both use the first button's height for their vertical position.
            switch (_buttonCount)
            {
                case 1:
                    _buttons[0].SetOffset((_canvas.Width - _buttons[0].width) / 2, BottomLine - _buttons[0].Height / 2);
                    break;

                case 2:
                    _buttons[0].SetOffset(_canvas.Width / 2 - _buttons[0].width - 4, BottomLine - _buttons[0].Height / 2);
                    _buttons[1].SetOffset(_canvas.Width / 2 + 4, BottomLine - _buttons[0].Height / 2);
                    break;
            }

            // The message spans the canvas minus 5 units on each side.
            _messageText.width = _canvas.Width - SIDE_MARGIN * 2;
            _messageText.x = (_canvas.Width - _messageText.width) / 2;
            _messageText.y = TopLine + TOP_MARGIN;
            // Usable height excludes the margins and the upper half of the buttons. Example:
            // TopLine 100, BottomLine 200 and buttons 40 high give 100 - 5 - 5 - 20 = 70; a
            // message 30 high is centred at y 125, while a taller one is cut to 70.
            float usableHeight = (BottomLine - TopLine) - TOP_MARGIN - BOTTOM_MARGIN - _buttonHeight / 2;
            if (_messageText.height < usableHeight)
            {
                _messageText.y = TopLine + TOP_MARGIN + ((usableHeight - _messageText.height) / 2);
            }
            else
            {
                _messageText.height = usableHeight;
            }

        }

        private void InitUI(string message)
        {
            base.InitUI();
            _messageText = new Text(message);
            _messageText.editable = false;
            _messageText.focusable = false;
            _messageText.textColor = new Color(Constants.COLOR_WHITE);
            _messageText.font = new Font("Segoe Condensed", FONT_SIZE, FontStyle.Regular);
            _messageText.textAlignment = TextAlignment.center;
            _canvas.AddChild(_messageText);
            ScreenDimensionsUpdated();
        }

        internal bool AddButton(MessageView.ButtonTypes button, bool focus)
        {
            ZZBitmap restBitmap = null;
            ZZBitmap focusBitmap = null;

            // A third button is refused: the failure is reported through CONSTRAINT.REQUIRE, and
            // false is returned without changing the dialog.
            if (_buttonCount >= MAX_BUTTONS)
            {
                CONSTRAINT.REQUIRE(false, "Only two buttons may be specified");
                return false;
            }

            switch (button)
            {
                case MessageView.ButtonTypes.Ok:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Ok-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Ok-Button-Rest");
                    break;

                case MessageView.ButtonTypes.Cancel:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Cancel-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Cancel-Button-Rest");
                    break;

                case MessageView.ButtonTypes.Yes:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Yes-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Yes-Button-Rest");
                    break;

                case MessageView.ButtonTypes.No:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "No-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "No-Button-Rest");
                    break;

                case MessageView.ButtonTypes.Install:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Install-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Install-Button-Rest");
                    break;

                case MessageView.ButtonTypes.Close:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Close-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Close-Button-Rest");
                    break;

                case MessageView.ButtonTypes.Retry:
                    focusBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Retry-Button-Focused");
                    restBitmap = ValsaVioControl.Store.BitmapItem(UI_COMMON_KEY_BASE + "Retry-Button-Rest");
                    break;

                // Any value outside the named button types is refused the same way.
                default:
                    CONSTRAINT.REQUIRE(false, "Invalid button specified.");
                    return false;
            }

            Button widget = new Button(ButtonType.simple, restBitmap, focusBitmap, null);
            _canvas.AddChild(widget);
            // The Tag carries the button type so button_onClick can tell the callback which button
            // was pressed.
            widget.Tag = button;
            widget.onClick += new ClientEventHandler(button_onClick);

            if (focus)
            {
                widget.requestFocus();
                // Records the index this button is about to take, before _buttonCount is
                // incremented.
                _buttonFocus = _buttonCount;
            }

            _buttons[_buttonCount++] = widget;
            if (widget.height > _buttonHeight)
                _buttonHeight = widget.height;

            // Layout is rerun so the new button and a possibly taller button height take effect.
            ScreenDimensionsUpdated();

            return true;
        }

        /// <summary>
        /// Arrow keys come here; MoveFocusImpl takes ClientEventArgs so that it can be queued
        /// during a transition.
        /// </summary>
        internal void MoveFocus()
        {
            MoveFocusImpl(null);
        }

        internal void MoveFocusImpl(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(MoveFocusImpl), args);
                return;
            }

            if (!(clientControl.ActiveView is MessageView))
            {
                return;
            }
            // Focus toggles from the first button to the second if there is one, and from the
            // second button, or from no focus, to the first. With a single button, focus stays on
            // it.
            switch (_buttonFocus)
            {
                case 0:
                    if (_buttons[1] != null)
                    {
                        _buttons[1].requestFocus();
                        _buttonFocus = 1;
                    }
                    break;

                default:
                    if (_buttons[0] != null)
                    {
                        _buttons[0].requestFocus();
                        _buttonFocus = 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// The 1 and 2 keys click the first and second buttons; a press with no such button does
        /// nothing.
        /// </summary>
        internal void Press1()
        {
            if (_buttonCount > 0)
            {
                _buttons[0].doClick();
            }
        }

        internal void Press2()
        {
            if (_buttonCount > 1)
            {
                _buttons[1].doClick();
            }
        }

        internal void Enter()
        {
            // A value of -1 means no button has focus, so Enter does nothing.
            if (_buttonFocus != -1)
            {
                _buttons[_buttonFocus].doClick();
            }
        }

        /// <summary>
        /// Like the other handlers, a click is queued during a transition and ignored unless a
        /// MessageView is active.
        /// </summary>
        private void button_onClick(ClientEventArgs args)
        {
            if (clientControl.InTransition)
            {
                clientControl.QueueEvent(new ClientEventHandler(button_onClick), args);
                return;
            }

            if (!(clientControl.ActiveView is MessageView))
            {
                return;
            }

            Button wgt = args.sender as Button;

            // With a callback the dialog stays on screen until the callback pops it; without one,
            // the click simply closes it.
            if (_callback != null)
            {
                _callback(_view, (MessageView.ButtonTypes)wgt.Tag);
                return;
            }

            clientControl.PopView();
        }
    }
}
