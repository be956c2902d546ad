/*
 * Windows CE message window that turns WM_HOTKEY messages into calls to
 * ValsaVioForm.HotKeyPressed, passing the hotkey id carried in WParam.
 */
using Microsoft.WindowsCE.Forms;

namespace ValsaVio.Client {
    sealed class HotkeyMessageWindow : MessageWindow {
        public const int WM_HOTKEY = 0x0312;
        private readonly ValsaVioForm _valsaVio;

        internal HotkeyMessageWindow(ValsaVioForm valsaVio) {
            this._valsaVio = valsaVio;
        }

        protected override void WndProc(ref Message msg) {
            if (msg.Msg == WM_HOTKEY) {
                this._valsaVio.HotKeyPressed(msg.WParam.ToInt32());
            }
            else {
                // Messages other than hotkeys must reach the base handler so the window keeps its
                // default processing.
                base.WndProc(ref msg);
            }
        }
    }
}
