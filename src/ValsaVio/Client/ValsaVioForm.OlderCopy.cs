/*
 * Main form whose ValsaVioControl canvas fills the screen, less a 26-pixel strip when the taskbar
 * is shown. The first activation initializes the control, registers it as the platform UI control
 * and signals the upgrade stub. Every activation enables the control's activity timer, and every
 * deactivation disables it. Resize watches for portrait/landscape flips of the screen and, on a
 * flip, reapplies the taskbar setting, resizes the control and, once initialized, updates its
 * scene graph for the new resolution.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    /// <summary>
    /// Full-screen main window holding one ValsaVioControl; passes keys and hotkeys to it and keeps
    /// its size in step with rotation and the taskbar.
    /// </summary>
    sealed class ValsaVioForm : Form {
        private const int SOFTKEY_LEFT = 112; //defined in MapApp.h
        private const int SOFTKEY_RIGHT = 113;

        private ValsaVioControl _valsavioControl;

        /// <summary>
        /// Set before Initialize is attempted, so a failing Initialize is not retried on later
        /// activations.
        /// </summary>
        private bool _controlInited;

        /// <summary>
        /// Holds the last orientation seen, so Resize reacts only to a change.
        /// </summary>
        private bool _portrait;

        /// <summary>
        /// Tracked by Activated and Deactivate; ShouldShowTaskBar reads it.
        /// </summary>
        private bool _active = true;

        public ValsaVioForm() {
            this.Text = "Welreto";            // Set this text property for Alt-Tab switching

            ClientUtil.SetTaskbarEnabled(this, ShouldShowTaskBar);

            // Resolution and canvas size are taken from the screen at construction; later changes
            // are applied only by the Resize handler on an orientation flip.
            _valsavioControl = new ValsaVioControl(Resolution);
            _valsavioControl.Size = DefaultCanvasSize;
            this.Controls.Add(_valsavioControl);

            this.BackColor = Color.Black;

            this.Deactivate += new EventHandler(this.ValsaVioForm_Deactivate);
            this.Activated += new EventHandler(this.ValsaVioForm_Activated);
            this.Load += new EventHandler(this.ValsaVioForm_Load);
            this.Resize += new EventHandler(this.ValsaVioForm_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ValsaVioForm_Closing);

            if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height)
                _portrait = false;
            else
                _portrait = true;
        }

        internal ValsaVioControl ValsaVioControl {
            get { return _valsavioControl; }
        }

        #region hotkeys

        [DllImport("coredll.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
        extern static bool RegisterHotKey(IntPtr hwnd, int id, uint fsModifiers, uint vk);

        [DllImport("coredll.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
        public extern static bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("coredll.dll", SetLastError = true)]
        public extern static bool UnregisterFunc1(uint modifiers, int keyID);

        [DllImport("coredll.dll", SetLastError = true)]
        public extern static bool SHSetAppKeyWndAssoc(int id, IntPtr hwnd);

        internal void HotKeyPressed(int key) {
            _valsavioControl.ProcessHotKey(key);
        }

        #endregion

        private ValsaVioControl.ScreenResolutions Resolution {
            get {
                ValsaVioControl.ScreenResolutions res = ValsaVioControl.ScreenResolutions.Default;
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // Only exact 320x240 and 240x240 screens get a specific resolution; any other
                // size, such as 240x320, stays Default.
                if (screen.Width == 320 && screen.Height == 240)
                    res = ValsaVioControl.ScreenResolutions.Res320x240;
                else if (screen.Width == 240 && screen.Height == 240)
                    res = ValsaVioControl.ScreenResolutions.Res240x240;
                return res;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (_valsavioControl != null) {
                _valsavioControl.ProcessKey(e.KeyCode);
            }
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            // Repaints the canvas whenever the form regains focus.
            _valsavioControl.Invalidate();
        }

        private Size DefaultCanvasSize {
            get {
                int width = Screen.PrimaryScreen.Bounds.Width;
                int height = Screen.PrimaryScreen.Bounds.Height;
                if (ShouldShowTaskBar) {
                    // On a 240x320 screen with the taskbar shown, the canvas is 240 x (320 - 26) =
                    // 240x294.
                    height -= 26;
                }
                return new Size(width, height);
            }
        }

        private bool ShouldShowTaskBar{
            get{
                // This parses as (_active && height <= 260) ? false : true. On a 240x240 screen
                // while active it is false, so the taskbar is hidden. On a 240x320 screen, or
                // whenever the form is inactive, it is true.
                return _active && !(Screen.PrimaryScreen.Bounds.Height > 260) ? false : true;
            }
        }

        private void ValsaVioForm_Activated(object sender, EventArgs e) {

            _active = true;
            if (!_controlInited) {
                try {
                    // Set first so a failure, or an activation re-entered during Initialize, does
                    // not run initialization again.
                    _controlInited = true;
                    LOG.INFO("POCKETPC: Initializing control");
                    _valsavioControl.Initialize();
                    ValsaVioPlatform.UIControl = _valsavioControl;

                    // HUGE HACK.  The code in the current beta of Letmerun needs to make sure the
                    // Welreto window gets activated but needs to know when it's ready.  So this works.
                    ValsaVio.SelfUpgrade.UpgradeStub.SignalReady();
                }
                catch (Exception ex)
                {
                    Program.ExitError(ex);
                    // After ExitError the message loop is ended, so Main continues with its normal
                    // shutdown.
                    Application.Exit();
                }
            }

            // Paired with the disable in Deactivate, so the activity timer runs only while the
            // form is active.
            _valsavioControl.Root.ActivityScheduler.ActivityTimerEnabled = true;
        }

        private void ValsaVioForm_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            LOG.INFO("Form Closing");
            // Lets the control react to the close; the handler never cancels it.
            _valsavioControl.ControlClosing();
        }

        private void ValsaVioForm_Deactivate(object sender, EventArgs e) {
            _active = false;
            _valsavioControl.Root.ActivityScheduler.ActivityTimerEnabled = false;
        }

        private void ValsaVioForm_Load(object sender, EventArgs e)
        {

            // The null check lets the form load when Main created no splash form.
            if (Program.SplashForm != null)
                Program.SplashForm.Close();

            //over ride for all forms. Need to set focus for input keys.
            _valsavioControl.Focus();
        }

        private void ValsaVioForm_Resize(object sender, EventArgs e) {
            bool dimensionsChanged = false;
            // Screen bounds are compared rather than the form's size, so a Resize without rotation
            // leaves dimensionsChanged false and does nothing.
            if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height) {

                if (_portrait == true) {
                    _portrait = false;
                    dimensionsChanged = true;
                }
            }
            else {
                if (_portrait == false) {
                    _portrait = true;
                    dimensionsChanged = true;
                }
            }

            if (dimensionsChanged) {
                ClientUtil.SetTaskbarEnabled(this, ShouldShowTaskBar);
                _valsavioControl.Bounds = new Rectangle(0, 0, DefaultCanvasSize.Width, DefaultCanvasSize.Height);
                // Before the first activation has initialized the control, only its bounds change.
                if (_controlInited)
                    _valsavioControl.UpdateSceneGraph(Resolution);
            }
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ValsaVioForm));
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));

        }
    }
}
