using System;
using System.Collections;
using System.Net;
using System.Threading;
using System.Web;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// The network: the host settings read from the system/network store node, one ServiceManager
	/// per host authority, and the thread that runs each manager's services when they are due.
	/// Settings (all optional): hosturi, securehosturi, host, whitelist (host names separated by
	/// commas), readlimit and writelimit (MB per month).
	/// </summary>
	public static class Network
	{
		#region Constants

		// Services with no initial delay run at once, on the thread that adds them.
		public static readonly TimeSpan NoDelaySynchronous = TimeSpan.Zero;
		// The smallest delay that leaves the run to the network thread.
		public static readonly TimeSpan NoDelayAsynchronous = TimeSpan.FromMilliseconds(1);
		public static readonly TimeSpan MinInitialServiceDelay = TimeSpan.FromSeconds(5);
		public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromMinutes(5);

		private const int _DEFAULT_LIMIT_MB_ = 100;
		private const int _REDIRECT_TIMEOUT_MS_ = 5000;
		private const int _STOP_TIMEOUT_MS_ = 10000;

		#endregion

		#region Settings

		public static string HostUri = "http://127.0.0.1:18080/";
		public static string SecureHostUri = HostUri;
		public static string Host = "127.0.0.1";
		public static ArrayList HostWhiteList = new ArrayList();

		// Services due within this window are run in the current pass.
		public static TimeSpan ServiceWindow = TimeSpan.FromMilliseconds(100);

		public static bool Quitting = false;
		public static bool Suspended = false;

		private static int _readLimitMb = _DEFAULT_LIMIT_MB_;
		private static int _writeLimitMb = _DEFAULT_LIMIT_MB_;

		#endregion

		private static Hashtable _managers = new Hashtable();
		private static Thread _thread;
		private static AutoResetEvent _serviceRequested = new AutoResetEvent(false);

		public static void Initialize(IStorageNode systemNetwork)
		{
			HostUri = _Setting(systemNetwork, "hosturi", HostUri);
			SecureHostUri = _Setting(systemNetwork, "securehosturi", HostUri);
			Host = _Setting(systemNetwork, "host", new Uri(HostUri).Host);

			HostWhiteList.Clear();
			foreach (string host in _Setting(systemNetwork, "whitelist", "").Split(','))
				if (host.Trim().Length > 0)
					HostWhiteList.Add(host.Trim());

			_readLimitMb = Convert.ToInt32(_Setting(systemNetwork, "readlimit", _DEFAULT_LIMIT_MB_.ToString()));
			_writeLimitMb = Convert.ToInt32(_Setting(systemNetwork, "writelimit", _DEFAULT_LIMIT_MB_.ToString()));
			ConnectionMonitor.CheckInverval = TimeSpan.FromSeconds(ConnectionMonitor._DEFAULT_CHECK_INTERVAL_S_);
		}

		private static string _Setting(IStorageNode settings, string key, string defaultValue)
		{
			object value = (settings == null) ? null : settings.getNode(key).value;
			return (value == null) ? defaultValue : value.ToString();
		}

		#region Network thread

		public static void Start()
		{
			Quitting = false;
			_thread = new Thread(new ThreadStart(_Run));
			_thread.Name = "Network";
			_thread.IsBackground = true;
			_thread.Start();
		}

		public static void Stop()
		{
			Quitting = true;
			RequestService();
			// bounded, so that a service waiting on the UI thread can't hold up the exit
			if (_thread != null && _thread != Thread.CurrentThread)
				_thread.Join(_STOP_TIMEOUT_MS_);
			_thread = null;
			lock (_managers) { _managers.Clear(); }
		}

		/// <summary>
		/// Wakes the network thread to look at the managers' queues again.
		/// </summary>
		public static void RequestService()
		{
			_serviceRequested.Set();
		}

		private static void _Run()
		{
			while (!Quitting)
			{
				TimeSpan wait = TimeSpan.MaxValue;
				ArrayList managers;
				lock (_managers) { managers = new ArrayList(_managers.Values); }

				foreach (ServiceManager manager in managers)
				{
					if (Quitting || Suspended)
						break;
					try
					{
						if (manager.TimeToService <= ServiceWindow)
							manager.ProcessServiceRequest();
					}
					catch (Exception e)
					{
						LOG.WARN(e, "Network: service request failed");
					}
					if (manager.TimeToService < wait)
						wait = manager.TimeToService;
				}

				if (Quitting)
					break;
				// A service still due after its pass (one that did not reschedule) is looked at
				// again after the service window; new requests wake the thread at once.
				if (Suspended || wait == TimeSpan.MaxValue)
					_serviceRequested.WaitOne();
				else
					_serviceRequested.WaitOne((int)Math.Min(Math.Max(wait.TotalMilliseconds, ServiceWindow.TotalMilliseconds), Int32.MaxValue), false);
			}
		}

		#endregion

		#region Service managers

		public static ServiceManager GetDefaultServiceManager()
		{
			return OpenServiceManager(HostUri);
		}

		/// <summary>
		/// The manager of the URL's authority (scheme, host and port), created on first use.
		/// </summary>
		public static ServiceManager OpenServiceManager(string url)
		{
			string authority = new Uri(url).GetLeftPart(UriPartial.Authority);
			lock (_managers)
			{
				ServiceManager manager = _managers[authority] as ServiceManager;
				if (manager == null)
				{
					manager = new ServiceManager(authority);
					new ServiceManagerController(manager, _readLimitMb, _writeLimitMb);
					_managers[authority] = manager;
				}
				return manager;
			}
		}

		#endregion

		#region URL helpers

		public static Uri CleanUrl(string url)
		{
			return new Uri(url.Trim());
		}

		public static string UrlEncode(string s)
		{
			return HttpUtility.UrlEncode(s);
		}

		public static string UrlDecode(string s)
		{
			return HttpUtility.UrlDecode(s);
		}

		/// <summary>
		/// The URL the given one redirects to, or the URL itself when it can't be followed.
		/// </summary>
		public static string GetRedirectedURL(string url)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CleanUrl(url));
				request.Method = "HEAD";
				request.Timeout = _REDIRECT_TIMEOUT_MS_;
				WebResponse response = GetWebResponse(request);
				string result = response.ResponseUri.ToString();
				response.Close();
				return result;
			}
			catch (Exception)
			{
				return url;
			}
		}

		/// <summary>
		/// The response to a request; an HTTP error status (e.g. 401) gives its response rather than
		/// an exception.
		/// </summary>
		public static WebResponse GetWebResponse(HttpWebRequest request)
		{
			try
			{
				return request.GetResponse();
			}
			catch (WebException e)
			{
				if (e.Status == WebExceptionStatus.ProtocolError && e.Response != null)
					return e.Response;
				throw;
			}
		}

		#endregion
	}
}
