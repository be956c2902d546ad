using System;

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// The base class for an inbox service in valsavio.  It should determine how often we query
	/// the server for a new messages and it should perform the querying when necessary.
	/// This class doesn't include the necessary headers to actually make a request.
	/// For that, consider using the InboxService
	/// Note that some of the constructors have been explicitly excluded in this class.
	/// This is because we don't want to allow the user specify how often
	/// to check the server.  It's very server intensive to have background and foreground threads.
	/// </summary>
	public abstract class InboxServiceBase : PeriodicServiceBase
	{
		/// <summary>
		/// The default interval is in seconds: 1800 s, which is 30 minutes.
		/// </summary>
		private const int INBOX_QUERY_INTERVAL_DEFAULT = 1800;

		private int _decelCount = INITIAL_COUNT;
		private int _decelPeriod = INITIAL_PERIOD; //in seconds

		private bool _highSpeedMode = false;

		public InboxServiceBase(Package package, string baseURL, string zzid)
			: base(package, baseURL, null, new TimeSpan(0, 0, INBOX_QUERY_INTERVAL_DEFAULT),
			Network.MinInitialServiceDelay)
		{
		}

		/// <summary>
		/// While the inbox is on screen the server is asked every INITIAL_PERIOD seconds; after
		/// INITIAL_COUNT queries the period doubles, up to the default interval. Off, the default
		/// interval applies again.
		/// </summary>
		public bool HighSpeedMode
		{
			get { return _highSpeedMode; }
			set
			{
				_highSpeedMode = value;
				_decelCount = INITIAL_COUNT;
				_decelPeriod = INITIAL_PERIOD;
				ServiceInterval = new TimeSpan(0, 0, value ? _decelPeriod : INBOX_QUERY_INTERVAL_DEFAULT);
				if (value)
					TimeToService = TimeSpan.Zero;
			}
		}

		public override void ProcessMessage(Connection connection)
		{
			if (_highSpeedMode && --_decelCount <= 0)
			{
				_decelCount = INITIAL_COUNT;
				_decelPeriod = Math.Min(_decelPeriod * 2, INBOX_QUERY_INTERVAL_DEFAULT);
				ServiceInterval = new TimeSpan(0, 0, _decelPeriod);
			}
			base.ProcessMessage(connection);
		}

		private const int INITIAL_PERIOD = 10;
		private const int INITIAL_COUNT = 2;
	}
}
