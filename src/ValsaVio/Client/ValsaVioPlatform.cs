using System;
using System.IO;
using System.Windows.Forms;

namespace ValsaVio.Client
{
	public sealed class ValsaVioPlatform
	{
		private static object _platformLock = new object();
		private static bool _IsInitialized = false;
		private static ClientLog _clientLog = null;
		private static ValsaVioPlatform _singletonInstance = null;

		public static bool IsInitialized
		{
			get
			{
				lock (_platformLock)
				{
					return _IsInitialized;
				}
			}
		}

		public static void Initialize(bool autoLoad)
		{
			Initialize(CommandLine.Empty, null, null, autoLoad);
		}

		public static void Initialize(CommandLine cmdLine, Form form, ProgressBar progressBar, bool autoLoad)
		{
			if (cmdLine == null)
				throw new ArgumentNullException("cmdLine");

			// Only one platform may exist at a time; Shutdown clears the instance so Initialize
			// can run again.
			ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(_singletonInstance == null, "Platform Initialize called twice.");
			_singletonInstance = new ValsaVioPlatform();

			// register tile types
			Measurement.Metrics.RegisterObjectTypes();

			// must start store first
			ClientStore.Start(false);

			// create the log object - log important messages throughout initialization
			_clientLog = new ClientLog();
			// Logging starts only after the store, because the store must start first and the log
			// limits are read from it.
			ValsaVio.Diagnostics.LOG.Initialize(_clientLog);
			ValsaVio.Diagnostics.LOG.INFO("log initialized");

			if (autoLoad)
			{
				// load the values from previous sessions
				ClientStore.Load();
			}

			// get log size and number of log files configuration from the store:
			_SetLogLimits();
			
			// background and work queue threads
			ThreadManager.Start();

			// store flusher thread
			StoreFlusher.Start();

			// register network object types and node objects:
			Network.Network.Initialize(GlobalStore.Root.getNode("system/network"));

			// Initialize the network manager
			Network.Network.Start();

			// Initialize Metrics
			Measurement.Metrics.Initialize();

			// The flag is set last, so IsInitialized reports true only after every subsystem has
			// started.
			lock (_platformLock)
			{
				_IsInitialized = true;
			}

		}

		// dispatcher should use it to create work queue events
		public static System.Windows.Forms.Control UIControl
		{
			get
			{
				return ThreadManager.UIControl;
			}
			set
			{
				ThreadManager.UIControl = value;
				UIWorkQueue.UIControl = value;
			}
		}

		public static void Shutdown(bool autoSave)
		{
			// Shutdown runs at most once per Initialize; the lock makes concurrent callers race on
			// the flag alone.
			lock (_platformLock)
			{
				if (!_IsInitialized)
					return;
				_IsInitialized = false;
			}

			// to avoid problems in automation, set the uicontrol to null and make sure
			// no uievents continue past shutdown
			ThreadManager.UIControl = null;

			// stop the user session
			AppState.StopSession();

			// Uninitialize Metrics
			Measurement.Metrics.Uninitialize();

			// Shutdown the UI WorkQueue
			UIWorkQueue.ShutDown();

			// stop all registered network objects:
			Network.Network.Stop();

			// stop the store flusher
			StoreFlusher.Stop(autoSave);

			// shut down logging
			ValsaVio.Diagnostics.LOG.Terminate();
			// The log is closed after the network and the flusher stop, so their shutdown messages
			// can still be logged, and before the store stops.
			_clientLog.Close();
			_clientLog = null;

			// release all zone objects
			ClientStore.Stop(false);

			// stop the background thread
			ThreadManager.Stop();

			_singletonInstance = null;
		}

		internal static void Copy(ProgressBar progressBar, string sourceDirectory, string targetDirectory)
		{
			DirectoryInfo source = new DirectoryInfo(sourceDirectory);
			DirectoryInfo target = new DirectoryInfo(targetDirectory);
			// The maximum counts only top-level entries, while CopyAll adds a step for nested ones
			// too; the Value < Maximum guards keep the bar from overflowing.
			if (progressBar != null)
				progressBar.Maximum = source.GetDirectories().Length + source.GetFiles().Length;
			CopyAll(progressBar, source, target);
		}

		internal static void CopyAll(ProgressBar progressBar, DirectoryInfo source, DirectoryInfo target)
		{
			if (!Directory.Exists(target.FullName))
				Directory.CreateDirectory(target.FullName);

			foreach (FileInfo fi in source.GetFiles())
			{
				fi.CopyTo(System.IO.Path.Combine(target.ToString(), fi.Name), true);
				if ((progressBar != null) && (progressBar.Value < progressBar.Maximum))
					progressBar.Value += 1;
			}

			foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
			{
				DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
				CopyAll(progressBar, diSourceSubDir, nextTargetSubDir);
				if ((progressBar != null) && (progressBar.Value < progressBar.Maximum))
					progressBar.Value += 1;
			}
		}

		private ValsaVioPlatform()
		{
		}

		private static void _SetLogLimits()
		{
			try
			{
				// If either value is missing or is not an int, the exception path leaves the log
				// without limits.
				int logFileSize = (int)ClientStore.Root.getNode("/system/logging/MaxLogSize").value;
				int numLogFiles = (int)ClientStore.Root.getNode("/system/logging/MaxNumLogs").value;

				_clientLog.SetLogLimits(logFileSize, numLogFiles);
			}
			catch (System.Exception)
			{
				ValsaVio.Diagnostics.LOG.WARN(null, "Could not load log limits from store: log size is unlimited");
			}
		}

	}

}//namespace ValsaVio.Client
