using System;
using System.IO;
using System.Net;

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// Base of the services a ServiceManager runs: the address, the schedule (first run after
	/// InitialDelay, then every ServiceInterval) and the completion of each run.
	/// </summary>
	public abstract class PeriodicServiceBase : IProcessMessages, IPeriodicMessageService, IRequestService
	{
		protected HttpStatusCode _status;

		private string _address;
		private string _mime;
		private Package _package;
		private bool _enabled = true;
		private bool _isOneShot = false;
		private bool _retryEnabled = false;
		private DateTime _lastServiceTime = DateTime.MinValue;
		private DateTime _nextServiceTime;
		private TimeSpan _initialDelay;
		private TimeSpan _serviceInterval;

		public PeriodicServiceBase(Package package, string url, string mime, TimeSpan serviceInterval, TimeSpan initialDelay)
		{
			_package = package;
			_address = url;
			_mime = mime;
			_serviceInterval = serviceInterval;
			_initialDelay = initialDelay;
			_nextServiceTime = DateTime.Now + initialDelay;
		}

		#region Properties

		public string Address
		{
			get { return _address; }
			set { _address = value; }
		}

		public string Mime
		{
			get { return _mime; }
			set { _mime = value; }
		}

		public Package Package
		{
			get { return _package; }
		}

		public DateTime ModifiedSince
		{
			get { return _lastServiceTime; }
		}

		public DateTime ContentExpires
		{
			get { return _lastServiceTime + _serviceInterval; }
		}

		public HttpStatusCode StatusCode
		{
			get { return _status; }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public DateTime LastServiceTime
		{
			get { return _lastServiceTime; }
		}

		public TimeSpan InitialDelay
		{
			get { return _initialDelay; }
			set { _initialDelay = value; }
		}

		/// <summary>
		/// Time left until the next run; setting it reschedules the service.
		/// </summary>
		public TimeSpan TimeToService
		{
			get
			{
				if (_nextServiceTime == DateTime.MaxValue)
					return TimeSpan.MaxValue;
				return _nextServiceTime.Subtract(DateTime.Now);
			}
			set
			{
				_nextServiceTime = (value == TimeSpan.MaxValue) ? DateTime.MaxValue : DateTime.Now + value;
				_OnServiceRequested();
			}
		}

		public TimeSpan ServiceInterval
		{
			get { return _serviceInterval; }
			set { _serviceInterval = value; }
		}

		public bool IsOneShot
		{
			get { return _isOneShot; }
			set { _isOneShot = value; }
		}

		public bool RetryEnabled
		{
			get { return _retryEnabled; }
			set { _retryEnabled = value; }
		}

		// The object a connection is bound for; traffic is counted on the package when there is one.
		protected object Owner
		{
			get { return (_package != null) ? (object)_package : this; }
		}

		#endregion

		/// <summary>
		/// Stops the service: it is not run again and leaves its manager's queue.
		/// </summary>
		public void Kill()
		{
			_enabled = false;
			_serviceInterval = TimeSpan.Zero;
			_OnServiceRequested();
		}

		#region Processing

		/// <summary>
		/// Finishes a run and schedules the next one. Services call it at the end of their run.
		/// </summary>
		public virtual void ProcessMessage(Connection connection)
		{
			ProcessMessageCompleted(connection);
		}

		/// <summary>
		/// Releases the connection and schedules the next run; a one-shot service is killed unless
		/// it failed and may retry.
		/// </summary>
		protected virtual void ProcessMessageCompleted(Connection connection)
		{
			connection.Release();

			if (OnProcessMessageCompleted != null)
				OnProcessMessageCompleted(this);

			_lastServiceTime = DateTime.Now;
			TimeToService = ServiceInterval;

			bool succeeded = (int)_status >= 200 && (int)_status < 300;
			if (IsOneShot && (succeeded || !RetryEnabled))
				Kill();
		}

		/// <summary>
		/// GETs the url on the connection and returns the response stream.
		/// </summary>
		protected Stream OpenStream(Connection connection, string url, out string mime, DateTime ifModifiedSince)
		{
			HttpWebRequest request = connection.Bind2Get(url, Mime, Owner, true);
			if (ifModifiedSince != DateTime.MinValue)
				request.IfModifiedSince = ifModifiedSince;
			try
			{
				return connection.SendReceive(-1L, out mime);
			}
			finally
			{
				_status = connection.StatusCode;
			}
		}

		#endregion

		#region Events

		public event ProcessServiceMessageHandler OnProcessMessageCompleted;
		public event ProcessServiceMessageHandler OnServiceRequested;

		private void _OnServiceRequested()
		{
			if (OnServiceRequested != null)
				OnServiceRequested(this);
		}

		#endregion
	}

	/// <summary>
	/// A service that GETs its address and reads the answer.
	/// </summary>
	public abstract class ReceiverService : PeriodicServiceBase, IReceiverService
	{
		protected bool _dataReady = false;
		private string _mimeReceived;

		public ReceiverService(Package package, string url, string mime, TimeSpan serviceInterval, TimeSpan initialDelay)
			: base(package, url, mime, serviceInterval, initialDelay)
		{
		}

		public bool Ready
		{
			get { return _dataReady; }
		}

		public string MimeReceived
		{
			get { return _mimeReceived; }
		}

		public abstract void PreProcessRequest(Connection connection);

		public abstract long Read(Stream receiveStream);

		/// <summary>
		/// Sends the request and, for a 2xx answer, reads it while the response is open.
		/// </summary>
		public override void ProcessMessage(Connection connection)
		{
			try
			{
				if (Enabled)
				{
					connection.Bind2Get(Address, Mime, Owner, true);
					PreProcessRequest(connection);
					Stream receiveStream = connection.SendReceive(-1L, out _mimeReceived);
					_status = connection.StatusCode;
					if ((int)_status >= 200 && (int)_status < 300)
					{
						long bytesRead = Read(receiveStream);
						_dataReady = true;
						connection.ReceiveComplete(bytesRead);
					}
				}
			}
			finally
			{
				_status = connection.StatusCode;
				ProcessMessageCompleted(connection);
			}
		}
	}

	/// <summary>
	/// A service that POSTs what it writes and reads the answer's headers and body.
	/// </summary>
	public abstract class PeriodicSenderService : PeriodicServiceBase, ISenderService
	{
		public PeriodicSenderService(Package package, string url, string mime, TimeSpan serviceInterval, TimeSpan initialDelay)
			: base(package, url, mime, serviceInterval, initialDelay)
		{
		}

		public abstract bool SendReady { get; }

		public abstract void PreProcessRequest(Connection connection);

		public abstract long Write(Stream requestStream);

		public virtual long Read(WebHeaderCollection headers, Stream responseStream)
		{
			return -1;
		}

		/// <summary>
		/// Posts the message when one is ready; a failure throws.
		/// </summary>
		protected void PostMessage(Connection connection)
		{
			if (!SendReady)
				return;

			connection.Bind2Post(Address, Mime, Owner, true);
			PreProcessRequest(connection);
			Stream requestStream = connection.Request.GetRequestStream();
			long bytesWritten = Write(requestStream);
			requestStream.Close();
			try
			{
				Stream responseStream = connection.Post(bytesWritten);
				_status = connection.StatusCode;
				long bytesRead = Read(connection.Response.Headers, responseStream);
				connection.ReceiveComplete(bytesRead);
			}
			finally
			{
				_status = connection.StatusCode;
			}
		}
	}
}
