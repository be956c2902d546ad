/*
 * Timer sums wall-clock time over Start/Stop pairs, remembers the epoch second of its first Start,
 * and saves both as "initial:milliseconds". TickTimer reads the native performance counter: _start
 * holds a counter reading that Reset, Pause and Resume shift, and the Elapsed properties subtract
 * it from a fresh reading and convert by the counter frequency.
 */
using System;
using System.Runtime.InteropServices;

namespace ValsaVio.Measurement
{
	public class Timer
	{
	    public static int SecondsSinceEpoch 
	    {
	        get 
	        {
	            TimeSpan t = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0));
	            return (int) t.TotalSeconds;
	        }
	    }
	    
	    /// <summary>
	    /// Stays true until the first Start or a Deserialize, so the initial time is set only once.
	    /// </summary>
	    private bool _neverStarted;
	    private bool _started;
	    private int _initialTime;
	    private DateTime _startTime;
	    private TimeSpan _duration;
	    
	    public Timer()
	    {
	        _neverStarted = true;
	    }

	    /// <summary>
	    /// The first start records the initial time; starting a running timer does nothing.
	    /// </summary>
	    public void Start()
	    {
	        if (_started) return;
	        if (_neverStarted)
	        {
	            _initialTime = SecondsSinceEpoch;
	            _neverStarted = false;
	        }
	        _startTime = DateTime.UtcNow;
	        _started = true;
	    }

	    /// <summary>
	    /// Reads back what Serialize wrote.
	    /// </summary>
	    public void Deserialize(string value)
	    {
	        // For "1000:2500", _initialTime becomes 1000 and _duration 2.5 seconds; a missing part
	        // or a non-number makes it throw, and _started is left as it was.
	        string[] parts = value.Split(':');
	        _initialTime = Int32.Parse(parts[0]);
	        _duration = TimeSpan.FromMilliseconds(Int32.Parse(parts[1]));
	        _neverStarted = false;
	    }

	    public void Stop()
	    {
	        if (!_started) return;
	        TimeSpan t = DateTime.UtcNow.Subtract(_startTime);
	        // Each Stop adds only the latest run, so Serialize leaves out a run that is still in
	        // progress.
	        _duration = _duration.Add(t);
	        _started = false;
	    }
	    
	    public string Serialize()
	    {
		    return String.Format("{0}:{1}", _initialTime, 
			    (int) _duration.TotalMilliseconds);
	    }
	}
	
	public class TickTimer
	{
		private const string PerfDll = "coredll.dll";

		[DllImport(PerfDll, CallingConvention=CallingConvention.Winapi)]
	        private static extern bool QueryPerformanceCounter(
                                                ref long lpPerformanceCount);

		[DllImport(PerfDll, CallingConvention=CallingConvention.Winapi)]
	        private static extern bool QueryPerformanceFrequency(
                                                ref long lpFrequency);
		private long _start = 0;
		private long _frequency = 0;
		private string _label = null;

		public TickTimer()
		{
			// construct the clock
			QueryPerformanceCounter(ref _start);
			QueryPerformanceFrequency(ref _frequency);
		}
		
		public TickTimer(string label)
		{
			_label = label;
			
			// construct the clock
			QueryPerformanceCounter(ref _start);
			QueryPerformanceFrequency(ref _frequency);
		}
		
		/// <summary>
		/// Get the elapsed time in milliseconds.
		/// </summary>
		/// <value>long</value>
		public long ElapsedMS
		{
			// Divides by ticks per millisecond in integer math: at 1,000,000 ticks per second,
			// 2,500,000 ticks give 2500 ms.
			get{ return this.ElapsedRaw/(_frequency/1000); }
		}
		
		/// <summary>
		/// Get the elapsed time in microseconds.
		/// </summary>
		/// <value>long</value>
		public long ElapsedUS
		{
			// Whole seconds and the remainder are scaled apart so raw is never multiplied by a
			// million at once; 2,500,000 ticks at 1,000,000 per second give 2,000,000 + 500,000
			// microseconds.
			get{ long raw = this.ElapsedRaw; return raw/_frequency*1000000 + (raw%_frequency)*1000000/_frequency; }
		}
		
		public void Pause()
		{
			long mNow = 0;
			QueryPerformanceCounter(ref mNow);
			// Pause turns _start into the ticks elapsed so far and Resume subtracts that from the
			// new reading: start 100, pause at 150, resume at 200 gives _start 150, so the 50-tick
			// gap is excluded; readings taken between the two calls are not elapsed time.
			_start = mNow - _start;
		}
		
		public void Resume()
		{
			long mNow = 0;
			QueryPerformanceCounter(ref mNow);
			_start = mNow - _start;
		}
		
		public void Start(string label)
		{
			_label = label;
			Reset();
		}
		
		public void Report()
		{
			// Without a label nothing is logged.
			if(_label != null)
				Diagnostics.LOG.INFO(_label + " took " + this.ElapsedMS + " ms");
		}
		
		public long Reset()
		{
			// reset the clock to zero time elapsed
			QueryPerformanceCounter(ref _start);
			// Returns the new raw counter reading, not an elapsed value.
			return _start;
		}
		
		/// <summary>
		/// Get the raw ticks.
		/// </summary>
		public long ElapsedRaw
		{
			get
			{
				long mEnd = 0;
				QueryPerformanceCounter(ref mEnd);
				return mEnd - _start;
			}
		}
		
		public long Frequency
		{
			get{ return _frequency; }
		}
	}
}
