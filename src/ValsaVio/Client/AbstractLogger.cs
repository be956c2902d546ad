namespace ValsaVio.Client
{
	using System;
	using System.IO;
	using ValsaVio.Diagnostics;

	/// <summary>
	/// Summary description for AbstractLogger.
	/// </summary>
	public abstract class AbstractLogger : ILogStuff
	{
		/// <summary>
		/// Stays false while the log level key has no value, so ClientLog.Log re-reads the key on
		/// every call until a value appears.
		/// </summary>
		protected bool _logging_system_initialized;

		/// <summary>
		/// Numeric order matters: a message is written when the current level is less than or equal
		/// to its own level.
		/// </summary>
		protected enum LOGLEVEL { debug = 0, info = 1, warn = 2, fail = 3 }; 
 		protected LOGLEVEL _loglevel;

		public AbstractLogger()
		{
			InitializeLogLevel();
		}

		protected void InitializeLogLevel()
		{
			// check to see whether we're initialized and if so, say so
			IStorageProvider lsp = ClientStore._Root.OpenKey("/system/logging/loglevel");
			// With no value stored the level defaults to info, and the logger counts as
			// uninitialized so the key is read again later.
			if(lsp.Value == null)
			{
				_logging_system_initialized = false;
				_loglevel = LOGLEVEL.info;
			}
			else
			{
				_logging_system_initialized = true;

				// default loglevel
				_loglevel = LOGLEVEL.info;

				// A non-string value, or a string other than the four names, leaves the info
				// default in place; matching is case sensitive.
				string ls = lsp.Value as string;
				if(ls != null) {
						if(ls.Equals("debug"))
							_loglevel = LOGLEVEL.debug;
						else if(ls.Equals("info"))
							_loglevel = LOGLEVEL.info;
						else if(ls.Equals("warn"))
							_loglevel = LOGLEVEL.warn;
						else if(ls.Equals("fail"))
							_loglevel = LOGLEVEL.fail;
				}
			}
		}

		public abstract void Log(string message);
	
		#region ILogStuff Interface
		/// <summary>
		/// Fail messages are always written whatever the level, since fail is the highest level.
		/// </summary>
		public void Fail(Exception inner, string message)
		{
			string complete = "FAIL: " +message;
			if(inner != null)
				complete += "\n" + inner.ToString();
			Log(complete);
		}

		public void Warn(Exception inner, string message)
		{
			if(_loglevel <= LOGLEVEL.warn)
			{
				string complete = "WARN: " +message;
				if(inner != null)
					complete += "\n" + inner.ToString();
				Log(complete);
			}
		}

		public void Info(Exception inner, string message)
		{
			if(_loglevel <= LOGLEVEL.info)
			{
				string complete = "INFO: " +message;
				if(inner != null)
					complete += "\n" + inner.ToString();
				Log(complete);
			}
		}

		/// <summary>
		/// Debug takes no exception, unlike the other three levels.
		/// </summary>
		public void Debug(string message)
		{
			if(_loglevel <= LOGLEVEL.debug)
			{
				string complete = "DEBUG: " + message;
				Log(complete);
			}
		}
		#endregion
		
	}

	/// <summary>
	/// Writes XML-like batch and message records to a log file, rotating numbered copies once the
	/// byte count passes the size limit.
	/// </summary>
	public class ClientLog : AbstractLogger
	{
		private const string _LOG_BATCH_START_TICKS_KEY = "StartTicks";
		private const string _LOG_BATCH_START_DATE_KEY = "StartDate";
		private const string _LOG_BATCH_TICK_FREQ_KEY = "TickFrequency";

		private const string _LOG_FILE_NAME_ROTATION = "Welreto Client Log {0}.txt";
		private const string _LOG_FILE_NAME = "Welreto Client Log.txt";
		private const string _LOG_BATCH_KEY = "BatchInfo";
		/// <summary>
		/// 40 * 1024 * 1024 = 41943040 characters before rotation.
		/// </summary>
		private const int _DEFAULT_LOG_SIZE_LIMIT = (40 * 1024 * 1024); // 40MB
		private const int _DEFAULT_LOG_NUMFILES = 5;
		
		/// <summary>
		/// Set last in the constructor, so it refers to the most recently built instance.
		/// </summary>
		private static ClientLog _staticInstance;
		
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		private static extern bool QueryPerformanceCounter(ref long lpPerformanceCount);

		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		private static extern bool QueryPerformanceFrequency(ref long lpFrequency);

		private long _currentBatchStartTicks = 0;
		private long _counterFrequency = 0;
		private object _writerLock = new object();
		private TextWriter _writer = null;
		private long _writerPos = 0;
		private int _maxFileSize = _DEFAULT_LOG_SIZE_LIMIT;
		private int _maxNumFiles = _DEFAULT_LOG_NUMFILES;
		private bool _error = false;

		private const string PerfDll = "coredll.dll";

		public ClientLog()
		{
			// initialize statics
			QueryPerformanceFrequency(ref _counterFrequency);

			// Opening the batch sets _writerPos from the existing file length, which the rotation
			// check right after relies on.
			OpenNewBatch();
			RotateLogsIfNecessary();

			_staticInstance = this;
		}

		/// <summary>
		/// A negative file count falls back to the default; a negative size keeps the current
		/// limit; a size of zero turns rotation off.
		/// </summary>
		public void SetLogLimits(int maxFileSize, int maxNumFiles)
		{
			if(maxNumFiles < 0)
				maxNumFiles = _DEFAULT_LOG_NUMFILES;

			if(maxFileSize >= 0)
				_maxFileSize = maxFileSize;

			_maxNumFiles = maxNumFiles;

			RotateLogsIfNecessary();
		}

		public void Close()
		{
			if(_writer != null)
			{
				Log("ClientLog closing");
				_writer.Close();
				_writer = null;
			}
		}

		public override void Log(string message)
		{
			if (!_logging_system_initialized)
				InitializeLogLevel();

			// Once rotation has failed, every later message is dropped for the life of this
			// instance.
			if(_error) return;
			long now = Ticks();
			// A counter reading below the batch start means the counter has reset, so a new batch
			// header is written and offsets restart from it.
			if(now < _currentBatchStartTicks)
				OpenNewBatch();

			// The tick value written is relative to the batch start; divide by TickFrequency from
			// the batch header to get seconds.
			WriteMessage(now - _currentBatchStartTicks, message);
			System.Diagnostics.Debug.WriteLine(message);
			RotateLogsIfNecessary();
		}

		private void Write(string text)
		{
			_writer.WriteLine(text);
			// Counts characters, not bytes, and leaves out the line terminator, so the size check
			// is approximate.
			_writerPos += text.Length;
		}

		private void WriteMessage(long tickcount, string message)
		{
			if(_writer != null)
			{
				lock(_writerLock)
					Write(String.Format("<msg t=\"{0}\" value=\"{1}\" />", tickcount,
						ValsaVio.Common.Util.EscapeXmlString(message)));
			}
		}

		private void WriteBatchStart(string date, long startticks, long tickfreq)
		{
			if(_writer != null)
			{
				lock(_writerLock)
				{
					Write(String.Format("<{0}>", _LOG_BATCH_KEY));
					Write(String.Format("  <{0} value=\"{1}\" />", _LOG_BATCH_START_TICKS_KEY, startticks));
					Write(String.Format("  <{0} type=\"datetime\" value=\"{1}\" />", _LOG_BATCH_START_DATE_KEY, date));
					Write(String.Format("  <{0} type=\"int\" value=\"{1}\" />", _LOG_BATCH_TICK_FREQ_KEY, tickfreq));
					Write(String.Format("</{0}>", _LOG_BATCH_KEY));

					_writer.Flush();
				}
			}
		}

		/// <summary>
		/// Number 0 or 1 gives the base file name; 2 and up give the rotated names, for example 3
		/// gives "Welreto Client Log 3.txt".
		/// </summary>
		private string _LogPath(int lognum)
		{
			string lname = _LOG_FILE_NAME;
			if(lognum > 1)
				lname = String.Format(_LOG_FILE_NAME_ROTATION, lognum);

			return String.Format(ClientStore.RootInstallPath + @"Program Files\Welreto\{0}", lname);
		}

		/// <summary>
		/// Open a new batch (called initially and if the tickcount ever resets -- meaning we've
		/// wrapped).
		/// </summary>
		private void OpenNewBatch()
		{
			if(_error) return;
			DateTime now = DateTime.Now;
			_currentBatchStartTicks = Ticks();

			// open the writer if it's not open already...
			lock(_writerLock)
			{
				if(_writer == null)
				{
					// Always opens the base file; rotated files are only ever reached through
					// renames.
					string logpath = _LogPath(0);
					FileInfo logfi = new FileInfo(logpath);
					if(logfi.Exists)
						_writerPos = logfi.Length;
					else
						_writerPos = 0;

					// Appends, so restarting the client adds a new batch to the existing file
					// rather than overwriting it.
					_writer = new StreamWriter(logpath, true);
				}
			}

			// write batch start...
			WriteBatchStart(now.ToString(), _currentBatchStartTicks, _counterFrequency);
		}

		private void RotateLogsIfNecessary()
		{
			// if file is too large, rotate...
			if(_maxFileSize > 0 && _writerPos >= _maxFileSize)
			{
				lock(_writerLock)
				{
					// close the old file
					_writer.Close();
					_writer = null;

					// rotate all files out by one default to LOG_NUMFILES
					for(int i = _maxNumFiles; i > 1; i--)
					{
						// dest file is i (may not existi)
						string destfile = _LogPath(i);

						// source file is i - 1 (may not exist)
						string sourcefile = _LogPath(i - 1);

						// delete dest (if it exists); move source -> dest...
						try
						{
							if(File.Exists(destfile))
								File.Delete(destfile);

							if(File.Exists(sourcefile))
								File.Move(sourcefile, destfile);
						}
						catch(Exception)
						{
							// whoa buddy, bad bad bad bad bad, disable logging all together
							_error = true;
						}
					}

					// with no rotated copies kept, the base file is removed instead
					if(_maxNumFiles <= 1)
					{
						try
						{
							if(File.Exists(_LogPath(0)))
								File.Delete(_LogPath(0));
						}
						catch(Exception)
						{
							_error = true;
						}
					}

					// open a new empty log.txt...
					OpenNewBatch();
				}
			}
		}

		private static long Ticks()
		{
			long timer = 0;
			QueryPerformanceCounter(ref timer);
			return timer;
		}
	}
}
