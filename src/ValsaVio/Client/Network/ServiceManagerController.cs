/*
 * Throttles traffic on a ServiceManager's connection by building the ConnectionMonitor base with
 * scaled limits. When a read or send limit is exceeded, it suspends the manager for whole seconds
 * in proportion to the excess, then resets the counters.
 */
#region Using directives

using System;

#endregion

namespace ValsaVio.Client.Network
{
    /// <summary>
	/// Summary description for ServiceManagerController.
	/// </summary>
	public class ServiceManagerController: ConnectionMonitor
	{
        /* Instance Members */
        private ServiceManager Manager;

        /// <summary>
        /// Each limit is multiplied by 1.42222 and truncated to int, so 10 becomes 14.
        /// </summary>
        public ServiceManagerController(ServiceManager manager, 
            int bytesReadLimitMbMo, int bytesWriteLimitMbMo)
            : base(manager.Connection, (int) (bytesReadLimitMbMo*1.42222), (int) (bytesWriteLimitMbMo*1.42222))
        {
            Manager = manager;
        }
 
        public override void ProcessReadLimitExceeded(Connection connection)
        {
            // The back-off applies only while CheckPoint is still later than now. The counts are
            // reset either way.
            if (CheckPoint.Subtract(DateTime.Now).Ticks > 0)
            {
                long AmountOver = _bytesReadThisInterval - ReceiveLimit;
                // This is integer division. For example, 35 bytes read against a limit of 14 gives
                // 21 over and a 1-second pause, and an excess below the limit pauses 0 seconds.
                long PauseSeconds = AmountOver / ReceiveLimit;

				TimeSpan backOff = new TimeSpan(0, 0, (int) PauseSeconds);
				Manager.Suspend((int) backOff.TotalSeconds);
            }

            ResetCounts();
        }


        public override void ProcessSendLimitExceeded(Connection connection)
        {
            if (CheckPoint.Subtract(DateTime.Now).Ticks > 0)
            {
                long AmountOver = _bytesSentThisInterval - SendLimit;
                long PauseSeconds = AmountOver / SendLimit;

				TimeSpan backOff = new TimeSpan(0, 0, (int) PauseSeconds);
				Manager.Suspend((int) backOff.TotalSeconds);
            }

            ResetCounts();
        }
	}
}
