/*
 * Wraps a MessageNode as a view. It forwards AddButton to the node and maps keys to it: every
 * arrow key toggles focus between the buttons, 1 and 2 on the main row or keypad press the first
 * or second button, and Enter clicks the focused one.
 */
using System.Windows.Forms;

using ValsaVio.Diagnostics;

using GARREREN.LORRILIO.PocketPiccolo;

namespace ValsaVio.Client
{
    internal class MessageView : DialogViewBase
    {
        /// <summary>
        /// Values start at 1, so the enum's default value 0 names no button, and AddButton rejects
        /// it.
        /// </summary>
        internal enum ButtonTypes : byte { Ok = 1, Cancel, Yes, No, Install, Close, Retry };
        /// <summary>
        /// Callback signature: the sender is the MessageView, and the button is the type that was
        /// pressed.
        /// </summary>
        internal delegate void MessageAcknowledged(object sender, ButtonTypes button);

        internal MessageView(ValsaVioControl clientControl, string message, MessageAcknowledged callback) : base(clientControl)
        {
            _node = new MessageNode(clientControl, this, message, callback);
        }

        internal bool AddButton(ButtonTypes button, bool focus)
        {
            return (_node as MessageNode).AddButton(button, focus);
        }

        internal override void KeyDown(Keys key)
        {
            switch (key)
            {
                case Keys.Left:
                    (_node as MessageNode).MoveFocus();
                    break;

                case Keys.Right:
                    (_node as MessageNode).MoveFocus();
                    break;

                case Keys.Up:
                    (_node as MessageNode).MoveFocus();
                    break;

                case Keys.Down:
                    (_node as MessageNode).MoveFocus();
                    break;

                case Keys.D1:
                case Keys.NumPad1:
                    (_node as MessageNode).Press1();
                    break;

                case Keys.D2:
                case Keys.NumPad2:
                    (_node as MessageNode).Press2();
                    break;

                case Keys.Enter:
                    (_node as MessageNode).Enter();
                    break;
            }
        }
    }
}
