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

		private const int INITIAL_PERIOD = 10;
		private const int INITIAL_COUNT = 2;
	}
}
