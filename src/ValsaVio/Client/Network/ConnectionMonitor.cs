using System;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client.Network {

    /// <summary>
    /// The ConnectionMonitor watches a connection. After each send or receive
    /// has completed, ConnectionMonitor updates the traffic counters for the
    /// current interval and month and records them in the global store.
    /// Derived classes implement ProcessSendLimitExceeded and
    /// ProcessReadLimitExceeded to respond when traffic limits have been exceeded.
    /// </summary>
    public abstract class ConnectionMonitor : IConnectionController, IConnectionLimitController {

        // One megabyte per month expressed in kilobytes per hour
        // (1024 KB over 720 hours).
        public const double _MBM2KPH_ = 1.42222;

        // Number of seconds in an hour.
        public const int _H2S_ = 3600;

        // Number of seconds to wait before checking limits.
        public const int _DEFAULT_CHECK_INTERVAL_S_ = 3600;

        // Number of kilobytes in a megabyte
        public const int _MB2KB_ = 1024;

        // Number of bytes in a Kilobyte
        public const int _KB2B_ = 1024;

        // Number of bytes per hour in a KPH
        public const int _KPH2BPH_ = 1024;

        // Minimum traffic limit in bytes per hour. Protects against
        // limits of less than 1kph.
        public const int _MIN_TRAFFIC_BPH_ = 1024/2;

        private const string _CONNECTION_METRICS_ROOT  = "/system/nvmetrics/connection";

        /// <summary>
        /// Every monitor writes under connection slot 0, so a second monitor overwrites the first
        /// one's values.
        /// </summary>
        private const string _CONNECTION_METRICS_URI   = "/system/nvmetrics/connection/0/uri";
        private const string _CONNECTION_METRICS_READ  = "/system/nvmetrics/connection/0/read/total";
        private const string _CONNECTION_METRICS_READ_LAST  = "/system/nvmetrics/connection/0/read/last";
        private const string _CONNECTION_METRICS_READ_MONTHLY  = "/system/nvmetrics/connection/0/read/mo";
        private const string _CONNECTION_METRICS_WRITE = "/system/nvmetrics/connection/0/write/total";
        private const string _CONNECTION_METRICS_WRITE_LAST = "/system/nvmetrics/connection/0/write/last";
        private const string _CONNECTION_METRICS_WRITE_MONTHLY = "/system/nvmetrics/connection/0/write/mo";

        // the connection being monitored.
        public Connection Connection;

        // Limits.
        public long ReceiveLimit;
        public long SendLimit;

        // Timer to determine when to check.
        public DateTime CheckPoint;

        // This methods are implemented to define what should happen 
        // when limits have been exceeded. The motivation is to decouple
        // the response from the act of checking.
        public abstract void ProcessReadLimitExceeded (Connection c);
        public abstract void ProcessSendLimitExceeded (Connection c);

        // How frequently CheckPoint gets reset.
        public static TimeSpan CheckInverval;

        // These values are updated for each recieved and send event on
        // the trafic callbacks handled by ProcessReceiveCompleted and
        // ProcessSendCompleted.
        protected long _bytesReadThisInterval = 0;
        protected long _bytesSentThisInterval = 0;

        // This is a counter for the most recent send and recieve counts. 
        // The requires bean counters use delta counts per event.
        protected long _lastBytesRead = 0;
        protected long _lastBytesSent = 0;

        // Cumulative counters for the current month. They are reset
        // when the month changes.
        protected long _bytesReadThisMonth;
        protected long _bytesSentThisMonth;
        protected int _thisMonth = 0;

        // ctor. The motivation here is to decouple the act of tracking 
        // limits and rendering a meaningful response if limits are 
        // exceeded.
        public ConnectionMonitor(Connection c, int readLimitKph, int writeLimitKph) {
            // If CheckInverval keeps its default of zero, CheckPoint is the construction time and
            // every later event resets the interval counters.
            CheckPoint = DateTime.Now + CheckInverval;
            // Example: 10 kph gives 10240 bytes per hour, and 0 is raised to the 512 floor. The
            // product is computed in int, so limits above 2,097,151 kph overflow before Math.Max.
            SendLimit = Math.Max(writeLimitKph*_KPH2BPH_, _MIN_TRAFFIC_BPH_);
            ReceiveLimit = Math.Max(readLimitKph*_KPH2BPH_, _MIN_TRAFFIC_BPH_);
   
            // subscribe to look at the sent and received event.
            c.SendCompletedEvent += new ConnectionEventHandler(ProcessSendCompleted);
            c.ReceiveCompletedEvent +=  new ConnectionEventHandler(ProcessReceiveCompleted);

            // Record the base they are using. 
            IStorageNode n = GlobalStore.Root.createNode(_CONNECTION_METRICS_URI);
            n.value = c.BaseUri;
        }

        // Each time a connection has been completed the counters
        // are updated.
        public virtual void ProcessReceiveCompleted(Connection c) {
            // The connection keeps running totals, so the per-event amount is the difference from
            // the last total seen.
            long total = c.BytesRead - _lastBytesRead;
            _lastBytesRead = c.BytesRead;

            // Resets happen before adding, so the current delta counts toward the new interval or
            // month.
            if (DateTime.Now > CheckPoint ) ResetCounts();
            // _thisMonth starts at 0, so the first event always resets. Only the month number is
            // compared, so the same month in a different year is not detected.
            if (DateTime.Now.Month != _thisMonth) ResetMonthlyCounts();

            this._bytesReadThisMonth += total;
            this._bytesReadThisInterval += total;

            IStorageNode n  = GlobalStore.Root.createNode(_CONNECTION_METRICS_READ);
            n.value = c.BytesRead; 

            IStorageNode m = GlobalStore.Root.createNode(_CONNECTION_METRICS_READ_MONTHLY);
            m.value = (long) this._bytesReadThisMonth;

            IStorageNode o = GlobalStore.Root.createNode(_CONNECTION_METRICS_READ_LAST);
            o.value = DateTime.Now.ToString();
            
        }

        /// <summary>
        /// Mirrors ProcessReceiveCompleted for the send counters and metric nodes.
        /// </summary>
        public virtual void ProcessSendCompleted(Connection c) {
            long total = c.BytesSent - _lastBytesSent;
            _lastBytesSent = c.BytesSent;

            if (DateTime.Now > CheckPoint ) ResetCounts();
            if (DateTime.Now.Month != _thisMonth) ResetMonthlyCounts();
            
            this._bytesSentThisInterval += total;
            this._bytesSentThisMonth += total;

            IStorageNode l = GlobalStore.Root.createNode(_CONNECTION_METRICS_WRITE);
            l.value = c.BytesSent;

            IStorageNode k = GlobalStore.Root.createNode(_CONNECTION_METRICS_WRITE_MONTHLY);
            k.value = (long) _bytesSentThisMonth;

            IStorageNode j = GlobalStore.Root.createNode(_CONNECTION_METRICS_WRITE_LAST);
            j.value = DateTime.Now.ToString();
        }

        // Reset the counters for after a given interval.
        protected void ResetCounts() {
            this._bytesReadThisInterval = 0;
            this._bytesSentThisInterval = 0;
            CheckPoint = DateTime.Now + CheckInverval;
        }

        // Reset the monthly counters.
        protected void ResetMonthlyCounts() {
            this._bytesReadThisMonth = 0;
            this._bytesSentThisMonth = 0;
            this._thisMonth = DateTime.Now.Month;
        }
    }
}
