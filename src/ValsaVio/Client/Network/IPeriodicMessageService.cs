/*
 * Declares a service run on a schedule, with an enable flag, initial delay, time until next run,
 * repeat interval, one-shot and retry switches, a read-only last run time, and Kill.
 */
namespace ValsaVio.Client.Network
{
	using System;

	#region IPeriodicMessageService

	/// <summary>
	/// Summary description for IPeriodicMessageService.
	/// </summary>
	public interface IPeriodicMessageService
	{
		bool Enabled
		{
			get; 
			set;
		}
		DateTime LastServiceTime
		{
			get;
		}

		TimeSpan InitialDelay
		{
			get;
		}
         
		TimeSpan TimeToService
		{
			get;
			set;
		}

		TimeSpan ServiceInterval
		{
			get;
			set;
		}

		bool IsOneShot
		{
			get;
			set;
		}

		bool RetryEnabled
		{
			get;
			set;
		}

		void Kill();
	}

	#endregion
}
