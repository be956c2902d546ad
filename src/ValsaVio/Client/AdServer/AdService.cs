using System;
using System.Net;
using ValsaVio.Diagnostics;
using ValsaVio.Client.Network;

namespace ValsaVio.Client.AdServer
{
	/// <summary>
	/// Runs one sync step per service tick; a short pause separates steps, a failed step is retried
	/// with a doubling pause, and a finished round waits the major period.
	/// </summary>
	public class AdService : PeriodicServiceBase
	{
		public enum ProcessMessageState
		{
			DOWNLOAD_TILE_MANIFEST,
			DOWNLOAD_HOUSE_MANIFEST,
			ENQUEUE_ADIMAGES_TODOWNLOAD,
			DOWNLOAD_ADIMAGES,
			MERGE_TEMP_TO_LIVE,
			DONE,
			ERROR
		}

		public const String AD_MANIFEST_VERSION = "0.1";
		private const Int32 DEFAULT_MAJOR_PERIOD = 3600; // 1 hour
		private const Int32 DEFAULT_MINOR_PERIOD = 5; // 5 seconds

		private AdSyncManager _ad_sync_manager;
		private Boolean _isRunning;
		private Int32 _minor_period = DEFAULT_MINOR_PERIOD;
		private ProcessMessageState _ad_service_state = ProcessMessageState.DOWNLOAD_TILE_MANIFEST;
		private Int32 _delay_multiplier = 1;
		private Int32 _major_period = DEFAULT_MAJOR_PERIOD;

		public AdService(String serverUrl) : base(null, serverUrl, "text/xml", new TimeSpan(1, 0, 0), Network.Network.MinInitialServiceDelay)
		{
			if (null == serverUrl)
				throw new ArgumentNullException("serverUrl");

			if (serverUrl.Length <= 0)
				throw new ArgumentException("server_url length must be > 0");

			_isRunning = false;
		}

		public Boolean IsRunning
		{
			get { return _isRunning; }
		}

		public void EnableFastMode(Boolean on)
		{
			if (on)
				_minor_period = 1;
			else
				_minor_period = DEFAULT_MINOR_PERIOD;
		}

		public void StartService()
		{
			if (!_isRunning)
			{
				LOG.DEBUG("[AdService] Starting the AdService.");

				// Start up our service
				Network.Network.GetDefaultServiceManager().AddService(this);
				_isRunning = true;
			}
		}

		public void StopService()
		{
			LOG.DEBUG("[AdService] Stopping the AdService.");

			// Shutdown our service
			_isRunning = false;
			_ad_sync_manager = null;
			Network.Network.GetDefaultServiceManager().RemoveService(this);
		}

		public override void ProcessMessage(Connection connection)
		{
			if (null == connection)
				throw new ArgumentException("Connection cannot be null");

			// A fresh manager is built for each round, since it is nulled when a round finishes or
			// the service stops.
			if (null == _ad_sync_manager)
				_ad_sync_manager = new AdSyncManager(ClientStore.Store);

			// Get delay from store
			try
			{
				// A missing key keeps the previous period; an unparsable or null value falls back
				// to the one-hour default.
				IStorageProvider sp = GlobalAdStore.SingletonAdStore.FindKey("delay");
				if ( sp != null )
					_major_period = int.Parse( sp.Value as string );
			}
			catch
			{
				_major_period = DEFAULT_MAJOR_PERIOD;
			}

			// Process our current step
			try
			{
				ProcessMessageState nextState;

				switch (_ad_service_state)
				{
					case ProcessMessageState.DOWNLOAD_TILE_MANIFEST:
						// Download your tile manifests
						nextState = _ad_sync_manager.downloadTileManifests(connection);
						configureServiceInterval(nextState);
						break;

					case ProcessMessageState.DOWNLOAD_HOUSE_MANIFEST:
						// Download your house ads manifest
						nextState = _ad_sync_manager.downloadHouseManifest(connection);
						configureServiceInterval(nextState);
						break;

					case ProcessMessageState.ENQUEUE_ADIMAGES_TODOWNLOAD:
						// Enqueue the ad-images to download from the
						// tile and house ad manifests, after filtering
						// them based on existing images in the ad-store
						nextState = _ad_sync_manager.enqueAdImages(connection);
						configureServiceInterval(nextState);
						break;

					case ProcessMessageState.DOWNLOAD_ADIMAGES:
						// Download your ad images from the ad-store
						nextState = _ad_sync_manager.downloadAdImages(connection);
						configureServiceInterval(nextState);
						break;

					case ProcessMessageState.MERGE_TEMP_TO_LIVE:
						nextState = _ad_sync_manager.mergeAdsIntoLive();
						configureServiceInterval(nextState);
						break;

					// The state is still DONE here, so configureServiceInterval sets the long
					// major-period wait instead of the short pause.
					case ProcessMessageState.DONE:
						// Everything finished, revert back to start
						configureServiceInterval(ProcessMessageState.DOWNLOAD_TILE_MANIFEST);
						// Drop the manager so the next round starts from a new one.
						_ad_sync_manager = null;
						break;

					case ProcessMessageState.ERROR:
						// Something bad happened, shutdown the service
						StopService();
						break;
				}

				_status = HttpStatusCode.OK;
			}
			catch (Exception)
			{
				// Exceptions are caught here so the failed step is retried with back-off instead
				// of ending the service.
				_status = HttpStatusCode.InternalServerError;
				LOG.DEBUG("[AdService] Process message failed.");

				// Something bad (read: exception) happened. Run the process message
				//  with ERROR even though we're not in the ERROR state to configure
				//  the service properly to overwrite RetryTimespan that comes from Network
				configureServiceInterval(ProcessMessageState.ERROR);
			}
			finally
			{
				// Release our connection
				connection.Release();

				// Runs on success and failure alike, so the connection is always released and the
				// base processing always happens.
				base.ProcessMessage(connection);
			}
		}

		private void configureServiceInterval(ProcessMessageState nextAction)
		{
			// Captured before the state changes so the log can name the step that just finished.
			ProcessMessageState prevAction = _ad_service_state;

			// The state is left unchanged here, so the same step runs again after the delay.
			if ( nextAction == ProcessMessageState.ERROR )
			{
				// Internal error
				int interval_seconds = Math.Min(_minor_period * _delay_multiplier, _major_period);

				// The multiplier stops doubling once doubling it would reach the major period.
				if ( _delay_multiplier * 2 < _major_period )
					_delay_multiplier *= 2;

				LOG.DEBUG(String.Format("[AdService] AdSyncManager action failed [{1}]: increasing delay to {0} seconds.", interval_seconds, AdHelper.GetDescription(_ad_service_state)));

				ServiceInterval = new TimeSpan(0, 0, interval_seconds);
			}
			else if ( _ad_service_state == ProcessMessageState.DONE )
			{
				// Block service delay for a hour
				ServiceInterval = new TimeSpan(0, 0, _major_period);
				_ad_service_state = ProcessMessageState.DOWNLOAD_TILE_MANIFEST;

				_delay_multiplier = 1;

				LOG.DEBUG(String.Format("[AdService] AdSyncManager action completed [{1}], moving to next action [{2}]: setting service interval to {0} seconds.",
					ServiceInterval, AdHelper.GetDescription(prevAction), AdHelper.GetDescription(_ad_service_state)));

				LOG.DEBUG(String.Format("[AdService] ProcessMessage cycle complete, setting service interval to {0} seconds.", ServiceInterval));
			}
			else
			{
				// Fat finger for a few seconds
				_ad_service_state = nextAction;
				ServiceInterval = new TimeSpan(0, 0, _minor_period);

				// Any successful step resets the back-off.
				_delay_multiplier = 1;

				LOG.DEBUG(String.Format("[AdService] AdSyncManager action completed [{1}], moving to next action [{2}]: setting service interval to {0} seconds.",
					ServiceInterval, AdHelper.GetDescription(prevAction), AdHelper.GetDescription(_ad_service_state)));
			}
		}
	}
}
