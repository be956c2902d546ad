namespace ValsaVio.Client
{
	using ValsaVio.Client;
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	using ValsaVio.Diagnostics;
	using ValsaVio.SelfUpgrade;
	using ValsaVio.Test.Client;

	/// <summary>
	/// This class is a very simple wrapper on top of a ValsaVioControl.  Since the 
	/// ValsaVioControl is a static size this form keeps it danced to the right dimensions
	/// on the passed form.
	/// </summary>
	internal sealed class ValsaVioForm : Form
	{
		private readonly ValsaVioControl _valsavioControl;
		private bool _controlInited;
		private System.Windows.Forms.Timer _timer;
		private bool _portrait;
		private bool _active = true;

		/// <summary>
		/// Constuctor
		/// </summary>
		public ValsaVioForm()
		{
			Text = "Welreto";

			// _active is still true here, so the taskbar decision depends only on screen height.
			ClientUtil.SetTaskbarEnabled(this, ShouldShowTaskBar);

			_valsavioControl = new ValsaVioControl(Resolution);
			_valsavioControl.Size = DefaultCanvasSize;
			this.Controls.Add(_valsavioControl);
			
			if (PlatformDetector.Platform == Platform.PocketPC)
				this.BackColor = Color.Black;

			Deactivate += new EventHandler(ValsaVioForm_Deactivate);
			Activated += new EventHandler(ValsaVioForm_Activated);
			Load += new EventHandler(ValsaVioForm_Load);
			Resize += new EventHandler(ValsaVioForm_Resize);
			Closing += new CancelEventHandler(ValsaVioForm_Closing);

			// The starting orientation is remembered so UpdateScreenResolution acts only when it
			// changes.
			if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height)
				_portrait = false;
			else
				_portrait = true;
		}

		#region Properties

		/// <summary>
		/// Sets this static field to true if the form is valsavio is running 
		/// in and active . This will enable capturing of all the system 
		/// hardware hard buttons that are active. 
		/// </summary>
		public static bool CaptureHardwareKeys
		{
			get
			{
				return ValsaVioControl.CaptureHardwareKeys;
			}
			set
			{
				ValsaVioControl.CaptureHardwareKeys = value;
			}
		}

		internal ValsaVioControl ValsaVioControl
		{
			get
			{
				return _valsavioControl;
			}
		}

		/// <summary>
		/// Only exactly 320x240 and 240x240 select other modes. Every other size, larger ones
		/// included, falls back to V240x320.
		/// </summary>
		private static ValsaVioControl.ScreenResolutions Resolution
		{
			get
			{
				ValsaVioControl.ScreenResolutions resolution = ValsaVioControl.ScreenResolutions.SR240x320;
				Rectangle rect = Screen.PrimaryScreen.Bounds;
				if (rect.Width == 320 && rect.Height == 240)
					resolution = ValsaVioControl.ScreenResolutions.SR320x240;
				else if (rect.Width == 240 && rect.Height == 240)
					resolution = ValsaVioControl.ScreenResolutions.SR240x240;
				return resolution;
			}
		}

		#endregion

		#region Overridden form event handlers

		/// <summary>
		/// Implement to monitor the processing of key combination events
		/// </summary>
		/// <param name="e"></param>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (PlatformDetector.Platform == Platform.PocketPC && this.ValsaVioControl != null)
					ValsaVioControl.FireHardwareKeyUp(e.KeyCode);
			base.OnKeyUp (e);
		}
	
		/// <summary>
		/// Implement to monitor the processing of key combination events
		/// </summary>
		/// <param name="e"></param>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (this.ValsaVioControl != null)
			{
				// On PocketPC a key that FireHardwareKeyDown handles never reaches ProcessKey. On
				// desktop every key goes to ProcessKey.
				if (PlatformDetector.Platform == Platform.DesktopW32 ||
					!ValsaVioControl.FireHardwareKeyDown(e.KeyCode))
					_valsavioControl.ProcessKey(e.KeyCode);
			}
			base.OnKeyDown (e);
		}

		internal void HotKeyPressed(int key) {
			_valsavioControl.ProcessHotKey(key);
		}

		public static bool IsHardwareKey(Keys key)
		{
			switch((int) key)
			{
				case 194:
				case 114:
				case 115:
				case 91:
					return true;
			}
			return false;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus (e);
			_valsavioControl.Invalidate();
		}


		#endregion

		private Size DefaultCanvasSize
		{
			get
			{
				int width = Screen.PrimaryScreen.Bounds.Width;
				int height = Screen.PrimaryScreen.Bounds.Height;
				
				if (ShouldShowTaskBar)
				{
					// A 240x320 screen shows the taskbar, giving a 240x294 canvas.
					height -= 26;
				}

				Size result = new Size(width, height);
				return result;
			}
		}

		private bool ShouldShowTaskBar
		{
			get
			{
				// The taskbar is hidden only while the form is active and the screen is at most
				// 260 high. A 320-high screen always shows it.
				bool results = _active && Screen.PrimaryScreen.Bounds.Height <= 260;
				return ! results;
			}
		}

		private void ValsaVioForm_Activated(object sender, EventArgs e)
		{
			_active = true;

			// Make sure we capture hard buttons
			CaptureHardwareKeys = true;

			if (!_controlInited)
			{
				try
				{
					// Set before Initialize so a failed initialization is not retried on later
					// activations.
					_controlInited = true;
					LOG.INFO("MOBILE: Initializing control");
					_valsavioControl.Initialize();

					// UIControl and SignalReady happen only after Initialize succeeds.
					ValsaVioPlatform.UIControl = _valsavioControl;

					// Inform the updater process that it can proceed
					// now that the app is active
					UpgradeStub.SignalReady();
				}
				catch(Exception ex)
				{
					Program.ExitError(ex);
					_valsavioControl.Exit();
				}
			}
			_valsavioControl.Root.ActivityScheduler.ActivityTimerEnabled = true;
			AppState.FormActivated();
			if (ValsaVioTestFacility.ClientTestAPI != null) ((IEventSource) ValsaVioTestFacility.ClientTestAPI).FireEvent("FormActivated", null);
		}

		private void ValsaVioForm_Closing(object sender, CancelEventArgs e)
		{
			LOG.INFO("Form Closing");
			// Let the control know that we are closing for a reason
			// other than suspension.
			_valsavioControl.ControlClosing();
			// Hardware keys are released here as well as on Deactivate.
			CaptureHardwareKeys = false;
			if (ValsaVioTestFacility.ClientTestAPI != null) ((IEventSource) ValsaVioTestFacility.ClientTestAPI).FireEvent("FormClosing", null);
			ValsaVioTestFacility.Stop();
		}

		private void ValsaVioForm_Load(object sender, EventArgs e)
		{
			// Make sure the splash screen is removed
			if (Program.SplashScreen != null)
				Program.SplashScreen.Close();

			_valsavioControl.Focus();

			ValsaVioTestFacility.Initialize(this);
			ValsaVioTestFacility.Start();
			if (ValsaVioTestFacility.ClientTestAPI != null) ((IEventSource) ValsaVioTestFacility.ClientTestAPI).FireEvent("Form.Load", null);
		}

		private void ValsaVioForm_Deactivate(object sender, EventArgs e)
		{
			_active = false;
			// Activated turns the activity timer back on.
			_valsavioControl.Root.ActivityScheduler.ActivityTimerEnabled = false;

			CaptureHardwareKeys = false;

			AppState.FormDeactivated();
		}

		private void UpdateScreenResolution()
		{
			if (IsPortrait != _portrait)
			{
				_portrait = IsPortrait;
				ClientUtil.SetTaskbarEnabled(this, ShouldShowTaskBar);
				// While exiting, only orientation and taskbar state update; the control's bounds
				// stay as they are.
				if (!ValsaVioControl.IsExiting)
				{
					_valsavioControl.Bounds = new Rectangle(
						0, 0, DefaultCanvasSize.Width, DefaultCanvasSize.Height);
					// Before the control is initialized, only its bounds follow the rotation.
					if (_controlInited)
						_valsavioControl.UpdateSceneGraph(Resolution);
				}
				else
					LOG.INFO("Ignoring a resize request because the applicaiton is exiting...");
			}	
		}

		private void ValsaVioForm_Resize(object sender, EventArgs e)
		{
			if (PlatformDetector.Platform == Platform.DesktopW32)
			{
				// Desktop resizes are coalesced. The first starts a one-shot 250 ms timer, later
				// ones are ignored until it ticks, and the update runs once.
				if (_timer == null)
				{
					_timer = new Timer();
					_timer.Interval = 250;
					_timer.Tick += new EventHandler(_timer_Tick);
					_timer.Enabled = true;
				}
			}
			else
				UpdateScreenResolution();
		}

		private void _timer_Tick(object sender, EventArgs e)
		{
			_timer.Enabled = false;
			// Clearing the field lets the next resize start a new timer.
			_timer = null;

			UpdateScreenResolution();
		}

		private static bool IsPortrait
		{
			get
			{
				if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height)
					return false;
				else
					return true;
			}
		}
	}
}
