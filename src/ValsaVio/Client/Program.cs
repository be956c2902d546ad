namespace ValsaVio.Client
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Reflection;
	using System.Resources;
	using System.Threading;
	using System.Windows.Forms;
	using Microsoft.WindowsCE.Forms;
	using Message = Microsoft.WindowsCE.Forms.Message;

	using ValsaVio.Diagnostics;
	using ValsaVio.SelfUpgrade;

	/// <summary>
	/// The main program class.
	/// </summary>
	sealed class Program
	{
		/// <summary>
		/// Hidden message window. Its handle is passed as the argument to the scheduled wake-up
		/// application, and it handles message 34080 when a wake-up fires.
		/// </summary>
		internal sealed class WakeUp : MessageWindow
		{
			#region private fields

			private static readonly int _PeriodInMinutes = 30;
			private static readonly int _MinutesToStayAwake = 2;
			private static readonly string _WakeUpApp =
				ClientStore.RootInstallPath + @"Program Files\Welreto\Welreto.Client.WakeUp.exe";
			private static IntPtr _WakeUpHandle = IntPtr.Zero;

			#endregion
		
			#region Constructor

			static private WakeUp _Instance;

			private WakeUp()
			{
			}

			#endregion

			#region Events

			protected override void WndProc(ref Message msg)
			{
				// Each handled wake-up schedules the next one first, so the chain keeps repeating
				// every 30 minutes.
				if (msg.Msg == 34080)	// Wake-up event
				{
					LOG.INFO("(" + DateTime.Now.ToString() + ") Got a SYNC event. Trying to stay alive for a couple of minutes...");
					ScheduleWakeUp();
					// KeepAlive sleeps for about two minutes, so it runs on its own thread to keep
					// this window procedure from blocking the message loop.
					Thread thrd = new Thread(new ThreadStart(WakeUp.KeepAlive));
					thrd.Start();
					msg.Result = (IntPtr) 1214;
				}
				else
					base.WndProc(ref msg);
			}

			#endregion

			private static bool _Processing = false;
			/// <summary>
			/// This method executes when a wake-up event is fired.
			/// The corresponding exe (WakeUp*.exe) launches and calls this method.
			/// The job of this routine is to set a timer to launch another WakeUp*.exe
			/// and grab focus from the main thread (our own executable) to ensure that
			/// we stay active; this will be detected by the Hopper timer on its next event,
			/// which in turn will initiate a callhome.
			/// </summary>
			public static void KeepAlive()
			{
				// _Instance is never null here, because ScheduleWakeUp creates it before its
				// handle can receive the message. A wake-up that arrives while one is still
				// running returns at once.
				lock(_Instance)
				{
					if (_Processing)
					{
						LOG.INFO("(" + DateTime.Now.ToString() + ") " + 
							"Another wake-up event is still processing - bailing out");
						return;
					}
					_Processing = true;
				}

				UserNotifications.EnterUnattendedMode();
				LOG.INFO("(" + DateTime.Now.ToString() + ") Entered unattended mode");
				AppState.StartUIQueue();

				// 2 * 6 = 12 passes of 10 seconds each, 120 seconds in all.
				int iterations = _MinutesToStayAwake * 6;	// 2 minutes * 10 seconds
				while(iterations-- > 0)
				{
					LOG.DEBUG("(" + DateTime.Now.ToString() + ") " + 
						"Resetting the idle timer and sleeping for 10 seconds...");
					// Resetting the idle timer on every pass keeps the device from suspending
					// again before the loop ends.
					UserNotifications.SystemIdleTimerReset();
					Thread.Sleep(10 * 1000);	// Sleep for 10 seconds
				}

				// Teardown runs in the reverse order of the setup above.
				AppState.StopUIQueue();
				UserNotifications.LeaveUnattendedMode();
				LOG.INFO("(" + DateTime.Now.ToString() + ") Exited unattended mode");

				_Processing = false;
			}

			public static void ScheduleWakeUp()
			{
				/// In DesktopW32 Mode this routine is where
				/// the ASA Smart Scheduler would be plugged in.
				/// For CE this routine schedules a wake up event
				/// which takes the device out of suspend and wakes it up.
				/// This ensures that the callhome will takes place
				/// every n minutes.
				if (PlatformDetector.Platform == Platform.PocketPC)
				{
					// The window is created once; later schedules reuse the same handle.
					if (_Instance == null)
					{
						_Instance = new WakeUp();
						LOG.INFO("Wake-up window handle is: " + _Instance.Hwnd.ToInt32());
					}
					// Each call overwrites _WakeUpHandle, so CancelWakeUp can clear only the most
					// recent notification.
					_WakeUpHandle = UserNotifications.RunApplication(_WakeUpApp,
						_Instance.Hwnd.ToInt32().ToString(),
						DateTime.Now.AddMinutes(_PeriodInMinutes));
					// A zero handle means no wake-up was scheduled. This is only logged, and
					// startup continues.
					if (_WakeUpHandle != IntPtr.Zero)
						LOG.INFO("(" + DateTime.Now.ToString() + ") " + 
							"A wake-up event is scheduled for " + 
							DateTime.Now.AddMinutes(_PeriodInMinutes));
					else
						LOG.INFO("(" + DateTime.Now.ToString() + ") Unable to schedule a wake-up event");
				}
			}

			public static void CancelWakeUp()
			{
				if (PlatformDetector.Platform == Platform.PocketPC)
				{
					if (_WakeUpHandle != IntPtr.Zero)
					{
						if (UserNotifications.ClearNotification(_WakeUpHandle))
							LOG.INFO("Successfully cleared the scheduled wake-up event");
						else
							LOG.INFO("Unable to clear the scheduled wake-up event");
						// The handle is reset even when clearing fails, so a second cancel only
						// logs.
						_WakeUpHandle = IntPtr.Zero;
					}
					else
						LOG.INFO("No pending wake-up events to cancel");
				}
			}
		}

		#region Private fields

		private static SplashScreen _splashScreen;
		private static TextWriter _writer = null;

		#endregion

		#region Constructors

		/// <summary>
		/// Hide the constructor so the class can not be instantiated.
		/// </summary>
		private Program()
		{
		}

		#endregion
		
		/// <summary>
		/// Looks the name up in the ValsaVioApp.Resource resources of the assembly that holds
		/// ValsaVioForm. An unknown name gives null, and a non-bitmap resource makes the cast throw.
		/// </summary>
		internal static Bitmap GetBitmap(string name)
		{
			ResourceManager manager = new ResourceManager("ValsaVioApp.Resource", typeof(ValsaVioForm).Assembly);
			object bitmap = manager.GetObject(name);			
			return (Bitmap) bitmap;
		}

		/// <summary>
		/// Shows the Hall SplashScreen
		/// </summary>
		internal static SplashScreen SplashScreen
		{
			get
			{
				return _splashScreen;
			}
		}

		internal static void ExitError(Exception e)
		{
			String errMsg = "There was an internal error and Welreto will now exit.\nThis error has been logged and will be helpful in fixing the problem.  After the program exits, you may restart it.\n\nError details:\n" + e.Message;
			MessageBox.Show(errMsg, "Welreto Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
		}
		
		/// <summary>
		/// Logs a fatal error into %CSIDL_PROGRAMS%\Welreto\Welreto Crash Log.txt
		/// </summary>
		private static void LogExitError(Exception e)
		{
			// The writer is opened once in append mode and kept for later errors. If it cannot be
			// opened, this error goes unlogged and the next call tries again.
			if (_writer == null)
			{
				try
				{
					_writer = new StreamWriter(ClientStore.RootInstallPath + @"Program Files\Welreto\Welreto Crash Log.txt", true);
				}
				catch (System.Exception)
				{
					return;
				}
			}
			try
			{
				// Flushing after every entry keeps the entry on disk even if the process ends
				// right afterwards.
				_writer.WriteLine("(" + System.DateTime.Now.ToString() + ") " + e.ToString());
				_writer.Flush();
			} 
			catch (System.Exception)
			{
				return;
			}
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		internal static void Main( string[] args )
		{
			//Ensure only one instance of Valsavio is running
            bool created;
            Mutex m = new Mutex(true, "siZ520PSt", out created);
			// Startup proceeds only when created is true; otherwise Main returns without showing
			// any window.
			if (created)
	        {
				// The memory check comes before everything else. Its form only informs the user,
				// and Main then returns.
				if (!MemoryCheckForm.SufficientMemory)
				{
					MemoryCheckForm mform = new MemoryCheckForm();
					mform.ShowDialog();
				}
				else
				{
					//Note, this can only be called during the lifetime of the process
					CommandLine cmdLine = null;
					if (PlatformDetector.Platform == Platform.PocketPC)
					{
						cmdLine = new CommandLine();
						cmdLine.Parse(args);
					}

					// The splash stays up through platform initialization until ValsaVioForm's Load
					// handler closes it.
					_splashScreen = new SplashScreen();
					_splashScreen.Show();

					// Initialize the upgrade logger with it's parent's writer
					string upgradeLogFName = ClientStore.RootInstallPath + @"Program Files\Welreto\Welreto Upgrade Log.txt";
					try 
					{
						// This line is written before Writer is assigned. If opening the file
						// fails, only a warning is logged and startup continues.
						UpgradeLog.WriteLine("MOBILE: Welreto starting up");
						UpgradeLog.Writer = new System.IO.StreamWriter(upgradeLogFName, true);
					}
					catch (System.IO.IOException ioe)
					{
						LOG.WARN(ioe, "Failed to open upgrade logfile at: "+upgradeLogFName);
					}

					UpgradeStub.ProcessUpdateCommandLineArgs(args);

					// Shutdown(false) is called on failure only when this is true, so a failure
					// inside Initialize skips shutdown.
					bool platformInitialized = false;
					ValsaVioForm mainForm = null;
					try
					{
						LOG.INFO("MOBILE: Initializing platform");
						ValsaVioPlatform.Initialize(true);
						platformInitialized = true;

						//Schedule our wake-up
						WakeUp.ScheduleWakeUp();

						_splashScreen.AnimateFlower();  // For any platform that needs it.

						LOG.INFO("MOBILE: Creating main form");

						mainForm = new ValsaVioForm();

						LOG.INFO("MOBILE: Entering main application loop");

						// Blocks until the main form closes. Only this normal path saves the
						// store.
						Application.Run(mainForm);

						LOG.INFO("MOBILE: Exited main application loop");

						//Remove our scheduled wake-up
						WakeUp.CancelWakeUp();

						LOG.INFO("MOBILE: Shutting down platform (saving store)");

						ValsaVioPlatform.Shutdown(true);  // save store
					}
					catch(Exception e)
					{
						// The crash log is written first so it is recorded even if a later cleanup
						// step throws.
						LogExitError(e);
						LOG.INFO("App exception caught: " + e.ToString());
						// Hardware keys are released only if the main form was constructed.
						if (mainForm != null) ValsaVioForm.CaptureHardwareKeys = false;
						LOG.INFO("MOBILE: App exception caught: " + e.ToString());

						// Make sure FocusApp is really dead.
						using (EventWrapper eventWrapper = new EventWrapper(false, false, "FocusApp Stop Event"))
						{
							LOG.INFO("MOBILE: Signalling FocusApp to stop.");
							// These event names are the shared contract with the other processes,
							// so renaming one side breaks the signal.
							eventWrapper.Set();
						}

						// Tell the Hopper that it's time to die.
						using (EventWrapper eventWrapper = new EventWrapper(false, false, "MTTF Test Mutex"))
						{
							LOG.INFO("MOBILE: Signalling Hopper to stop.");
							eventWrapper.Set();
						}

						//Remove our scheduled wake-up
						WakeUp.CancelWakeUp();

						if (platformInitialized == true)
						{
							LOG.INFO("MOBILE: Shutting down platform (not saving store)");
							ValsaVioPlatform.Shutdown(false);  // don't save store
						}
						// The user sees the message first; the rethrow then ends the process with
						// the original exception.
						ExitError(e);
						throw;
					}
					// Reached only after a normal exit from the main loop.
					UpgradeLog.WriteLine("MOBILE: Welreto shutting down");
				}
			}
		}
	}
}
