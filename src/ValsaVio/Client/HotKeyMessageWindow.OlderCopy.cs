/*
 * Windows CE message window that passes each WM_HOTKEY message's hotkey id, taken from WParam, to
 * the owning form's HotKeyPressed. Every other message goes to the base MessageWindow handler.
 */
using Microsoft.WindowsCE.Forms;

namespace ValsaVio.Client {
    sealed class HotKeyMessageWindow : MessageWindow {
        internal const int WM_HOTKEY = 0x0312;
        private readonly ValsaVioForm _valsaVio;

        internal HotKeyMessageWindow(ValsaVioForm valsaVio) {
            this._valsaVio = valsaVio;
        }

        protected override void WndProc(ref Message msg) {
            if (msg.Msg == WM_HOTKEY) {
                this._valsaVio.HotKeyPressed(msg.WParam.ToInt32());
            }
            else {
                base.WndProc(ref msg);
            }
        }
    }
}
