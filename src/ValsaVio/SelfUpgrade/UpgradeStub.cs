/*
 * Drives a two-process upgrade handshake. StartUpgradeAsync's worker thread copies an upgrader
 * executable into the upgrade source folder and launches it through StartApp, which appends
 * --CallingApp, --WaitForSignal and --SignalWhenReady with fresh event names and then waits for
 * the ready signal. The launched process passes its arguments to ProcessUpdateCommandLineArgs,
 * then calls SignalReady and SignalExit on those named events. Static fields carry the event names
 * and paths between these steps and are overwritten by each launch or parse.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ValsaVio.SelfUpgrade
{
	public class UpgradeStub
	{
		#region ValsaVioCommandLineArgException

		public class ValsaVioCommandLineArgException : Exception
		{
			public ValsaVioCommandLineArgException()
				:base()
			{
			}
			public ValsaVioCommandLineArgException(string message)
				:base(message)
			{
			}
			public ValsaVioCommandLineArgException(Exception e, string message)
				:base(message, e)
			{
			}
		}

		#endregion ValsaVioCommandLineArgException
		internal const string _ARG_SIGNALWHENREADY_ = "--SignalWhenReady";
		internal const string _ARG_WAITFORSIGNAL_ = "--WaitForSignal";
		internal const string _ARG_CALLING_APP_ = "--CallingApp";
		internal const string _ARG_UPGRADE_SOURCE_ = "--UpgradeSource";

		public delegate void UpgradeStartCompleted(bool bUpgradeReady);

		/// <summary>
		/// Called once by the worker thread with the outcome, on that thread and not the caller's.
		/// </summary>
		internal static UpgradeStartCompleted _startUpgradeCallback = null;


		/// <summary>
		/// Set by StartApp in the launching process or by argument parsing in the launched one.
		/// </summary>
		internal static string _readyEvent = null;
		internal static string _waitEvent = null;
		internal static string _upgradeSourceDir = null;
		internal static string _callingApp = null;

		public static string UpgradeSourceDir
		{
			get
			{
				return _upgradeSourceDir;
			}
		}

		public static string CallingApp
		{
			get
			{
				return _callingApp;
			}
		}

		public static string ManifestPath
		{
			get
			{
				// Joined with one backslash, so a folder that already ends in one yields a doubled
				// separator.
				return _upgradeSourceDir + "\\UpgradeManifest.xml";
			}
		}


		#region Entry Point
		public static void ProcessUpdateCommandLineArgs(string[] args)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			UpgradeLog.WriteLine("Processing command line arguments");

			for(int i = 0; i < args.Length; i++)
			{
				if(i > 0)
					sb.Append(" ");
				sb.Append(args[i]);
			}
			UpgradeLog.WriteLine("Arguments: " + sb.ToString());

			for(int i = 0; i < args.Length; i++)
			{
				// String.IsInterned returns the interned copy or null, and the flag constants are
				// literals and so are interned. A matching argument hits its case, and anything
				// else, including null, falls to default.
				switch(String.IsInterned(args[i]))
				{					
					case _ARG_CALLING_APP_:
					{
						_callingApp = ArgParam(args, i);					
						// Each flag takes the next argument as its value, so i skips past it, and
						// a later repeat of the same flag overwrites the earlier value.
						i++;
						break;
					}
					case _ARG_WAITFORSIGNAL_:
					{
						_waitEvent = ArgParam(args, i);	
						i++;
						break;
					}
					case _ARG_SIGNALWHENREADY_:
					{
						_readyEvent = ArgParam(args, i);					
						i++;
						break;
					}
					case _ARG_UPGRADE_SOURCE_:
					{
						_upgradeSourceDir = ArgParam(args, i);					
						i++;
						break;
					}
					default:
						break;
				}
			}
		}
		#endregion Entry Point
		#region StartUpgrade		
		public static void StartUpgradeAsync(string upgradeSourceDir, UpgradeStartCompleted cb)
		{			
			UpgradeLog.WriteLine("Starting async upgrade");
			_startUpgradeCallback = cb;
			_upgradeSourceDir = upgradeSourceDir;
			
			// Runs on a below-normal priority thread so the caller returns at once, and the result
			// comes back only through the callback.
			Thread t = new Thread(new ThreadStart(StartUpgradeThread));
			t.Priority = ThreadPriority.BelowNormal;
		    t.Start();
			UpgradeLog.WriteLine("Started thread to kick off upgrade process");
		}
		public static void StartUpgradeThread()
		{
			UpgradeLog.WriteLine("StartUpgradeThread entered");

			bool bRes = false;
			try
			{
				System.IO.FileInfo myInfo = new System.IO.FileInfo(ProcessUtil.ProcessModulePath());	
				// Copies the upgrader from beside the current module into the source folder as
				// Upgrader.exe. File.Copy throws if the target already exists, and the catch below
				// turns that into failure.
				System.IO.File.Copy(myInfo.Directory + "\\Welreto.Client.Upgrader.exe", _upgradeSourceDir + "\\Upgrader.exe");	
				IntPtr hProc;
				// Waits up to 30000 ms for the upgrader to signal ready, and also passes it an
				// exit event name.
				bRes = StartApp(_upgradeSourceDir + "\\Upgrader.exe", "--UpgradeSource \"" + _upgradeSourceDir + "\"", true, 30000, out hProc);						
			}
			catch(Exception)
			{
				bRes = false;
			}
			finally
			{
				// Sits in finally, so the callback fires on success and after any exception, with
				// false after a failure.
				if(_startUpgradeCallback != null)
					_startUpgradeCallback(bRes);
			}
			UpgradeLog.WriteLine("StartUpgradeThread exited");
		}
		#endregion StartUpgrade
		#region SupportMethods

		public static void SignalReady()
		{
			UpgradeLog.WriteLine("Ready");
			if(_readyEvent != null)
			{
				UpgradeLog.WriteLine("Signaling READY event " + _readyEvent);
				// With manual reset and initial state both off, this opens the launcher's event
				// when that name exists and sets it.
				EventWrapper ready = new EventWrapper(false, false, _readyEvent);
				ready.Set();
			}
		}

		public static void SignalExit()
		{
			UpgradeLog.WriteLine("Exiting");
			if(_waitEvent != null)
			{
				UpgradeLog.WriteLine("Signaling EXITING event " + _waitEvent);
				EventWrapper exit = new EventWrapper(false, false, _waitEvent);
				exit.Set();
			}
		}

		public static bool WaitForReady(uint timeoutMS)
		{
			UpgradeLog.WriteLine("Waiting for the ready event");
			// Depends on _readyEvent having been set earlier, by StartApp or by parsing.
			EventWrapper ready = new EventWrapper(false, false, _readyEvent);
			return ready.Wait(timeoutMS);
		}

		public static bool WaitForExit(uint timeoutMS)
		{
			UpgradeLog.WriteLine("Waiting for the exit event");
			EventWrapper exit = new EventWrapper(false, false, _waitEvent);
			return exit.Wait(timeoutMS);
		}

		public static string CreateEventName(string prefix)
		{			
			// Example: prefix "exit" gives "exit_" followed by the current tick count, so names
			// differ across launches unless two fall in the same tick.
			return prefix + "_" + DateTime.Now.Ticks.ToString();
		}

		public static bool InstallApp(string cab, out IntPtr hProc)
		{
			UpgradeLog.WriteLine("InstallApp(" + cab + ")");
			String process = @"\Windows\wceload.exe";

			// The cab path is the installer's whole argument string, and the installer is not
			// waited on here.
			String args = cab;

			UpgradeLog.WriteLine("Creating process: " + process + " /noui " + args);
			bool bRes = ProcessUtil.Run(process, args, out hProc);			
			
			if(!bRes)
				UpgradeLog.WriteLine("Failed to create process");
			else
				UpgradeLog.WriteLine("Created process");
			
			return bRes;
		}

		public static bool StartApp(string exe, string args, bool waitForExit, uint timeoutMS, out IntPtr hProc)
		{		 
			UpgradeLog.WriteLine("StartApp(" + exe + ", " + args + ")");
			// Every launch tells the child its parent's path. The exit and ready event names are
			// made only when asked for, and a timeoutMS of 0 means no wait for ready.
			args += " --CallingApp \"" + ProcessUtil.ProcessModulePath() + "\"";
			if(waitForExit)
			{
				_waitEvent = CreateEventName("exit");
				args += " --WaitForSignal " + _waitEvent;
			}
            
			if(timeoutMS > 0)
			{			
				_readyEvent = CreateEventName("appstart");
				args += " --SignalWhenReady " + _readyEvent;
			}

			UpgradeLog.WriteLine("Creating process: " + exe + " " + args);

			bool bRes = ProcessUtil.Run(exe, args, out hProc);

			if(!bRes)UpgradeLog.WriteLine("Failed to create process");
			
			else if(timeoutMS > 0)
			{
				UpgradeLog.WriteLine("Waiting for child process to signal event: " + _readyEvent);
				
				// A created process that doesn't signal within timeoutMS turns the result to
				// false, and the process is left running.
				bRes = WaitForReady(timeoutMS);

				if(bRes)
					UpgradeLog.WriteLine("Child signaled READY");
				else
					UpgradeLog.WriteLine("Timed out waiting for child to signal READY");
			}
			else
			{
				UpgradeLog.WriteLine("Created process. No timeout specified - not waiting for child to signal READY");
			}
			return bRes;
		}
		public static string ArgParam(string[] args, Int32 currentIndex)
		{
			// Example: for {"--CallingApp"}, index 0 has no following item, so this throws, while
			// {"--CallingApp", "x"} returns "x".
			if(currentIndex + 1 >= args.Length)
				throw new ValsaVioCommandLineArgException("Argument \"" + args[currentIndex] + "\" requires a parameter");
			return args[currentIndex + 1];
		}

		#endregion SupportMethods

	}

	
	public class UpgradeLog
	{
		private static System.IO.TextWriter writer = null;
		public static System.IO.TextWriter Writer
		{
			set
			{
				writer = value;
			}				 
		}
		/// <summary>
		/// Does nothing until a writer is assigned. Each line gets a local timestamp prefix and is
		/// flushed at once.
		/// </summary>
		public static void WriteLine(string msg)
		{
			if(writer != null)
			{
				writer.WriteLine(DateTime.Now.ToString() + " - " + msg);
				writer.Flush();
			}
		}
		public static void Write(string msg)
		{
			if(writer != null)
			{
				writer.Write(msg);
				writer.Flush();
			}
		}
	}
}
