/*
 * Hosts the login dialog: the constructor creates the LoginNode, and KeyDown maps the arrow keys,
 * the 1 and 2 keys on both the main row and the keypad, and Enter onto that node's navigation and
 * press methods.
 */
using System.Windows.Forms;

using ValsaVio.Diagnostics;

using GARREREN.LORRILIO.PocketPiccolo;

namespace ValsaVio.Client
{
    internal class LoginView : DialogViewBase
    {
        public LoginView(ValsaVioControl clientControl) : base(clientControl)
        {
            _node = new LoginNode(clientControl);
        }

        /// <summary>
        /// Keys not listed are ignored; each cast relies on _node having been set to a LoginNode in
        /// the constructor.
        /// </summary>
        internal override void KeyDown(System.Windows.Forms.Keys key)
        {
            switch (key)
            {
                case Keys.Left:
                    (_node as LoginNode).MoveLeft();
                    break;

                case Keys.Right:
                    (_node as LoginNode).MoveRight();
                    break;

                case Keys.Up:
                    (_node as LoginNode).MoveUp();
                    break;

                case Keys.Down:
                    (_node as LoginNode).MoveDown();
                    break;

                case Keys.D1:
                case Keys.NumPad1:
                    (_node as LoginNode).Press1();
                    break;

                case Keys.D2:
                case Keys.NumPad2:
                    (_node as LoginNode).Press2();
                    break;

                case Keys.Enter:
                    (_node as LoginNode).Enter();
                    break;
            }
        }
    }
}
