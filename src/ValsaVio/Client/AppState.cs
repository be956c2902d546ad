/*
 * Tracks application state as bit flags in one shared state machine, driven by static calls for
 * form activation, focus, sessions, tile entry and forced activity. Only the ForceActive and
 * FormActive flags decide whether the app counts as active. When that verdict flips, the UI
 * process queue and the tile activity timers are switched on or off together. Session and tile
 * calls also start and stop measurement metrics. Changing the current tile id queues a work item
 * that moves sync-tree activity from the previous tile to the new one. Initialize must supply the
 * control before tile timers can be toggled.
 */
using System;
using System.Collections;
using System.Threading;
using ValsaVio.Diagnostics;
namespace ValsaVio.Client
{
	
	/// <summary>
	/// AppState keeps track of the states the application goes through
	/// and enables/disables subsystems based on the app's state.
	/// </summary>
	public class AppState
	{
		/// <summary>
		/// Holds the app's state in the _app_state variable.
		/// </summary>
		private class WelretoStateMachine
		{
			/// <summary>
			/// Flags combine with bitwise OR, and each property below sets or clears one bit
			/// through _State; for example FormActive plus SessionActive is 0x10 | 0x4 = 0x14.
			/// </summary>
			[Flags]
			public enum WelretoState
			{
				None = 0x0,
				ForceActive = 0x1,
				ControlHasFocus = 0x2,
				SessionActive = 0x4,
				TileActive = 0x8,
				FormActive = 0x10
			};
		
			/// <summary>
			/// Static, so the tile instance and id are shared by all instances of the state
			/// machine; -1 is what LeaveTile stores to mean no tile instance.
			/// </summary>
			private static int _current_tile_instance;
			private static string _current_tile_id;
		
			/// <summary>
			/// Raw flag word; the flag properties change it only through _State so that activity
			/// transitions are detected.
			/// </summary>
			private WelretoStateMachine.WelretoState _app_state;
			public WelretoStateMachine() { this._app_state = WelretoStateMachine.WelretoState.None; }
		
			public int CurrentTileInstance
			{
				set
				{
					int previous_id = _current_tile_instance;
					_current_tile_instance = value;
				}
				get
				{
					return _current_tile_instance;
				}
			}
		
			public string CurrentTileID
			{
				set 
				{ 
					string previous_id = _current_tile_id;
					_current_tile_id = value; 
					// The old and new ids are handed to _changeSyncTreeState through the UI
					// process queue rather than applied here, and the item is keyed by this
					// instance's hash code.
					Hashtable queue_item = new Hashtable();
					queue_item["previous_tileid"] = previous_id;
					queue_item["current_tileid"] = _current_tile_id;
					ThreadManager.UIProcessQueue.EnqueueItem( GetHashCode().ToString(), new StorageNodeEventHandler(_changeSyncTreeState), queue_item);
				}
				get { return _current_tile_id; }
			}

			/// <summary>
			/// Queue handler: deactivates the previous tile's sync trees and activates the current
			/// tile's, skipping either side when it is null or empty; after LeaveTile sets the id
			/// to null, only the deactivation runs.
			/// </summary>
			internal static void _changeSyncTreeState(IStorageProvider qEntry)
			{
				string previous_tileid = qEntry["previous_tileid"] as string;
				string current_tileid = qEntry["current_tileid"] as string;
				if( previous_tileid != null && !string.Empty.Equals(previous_tileid))
					ValsaVio.Client.Network.Manifest.NodeSyncManager.SyncTreeManager.setSyncTreesToInActiveForTileID( previous_tileid );
				if( current_tileid != null && !string.Empty.Equals(current_tileid))
					ValsaVio.Client.Network.Manifest.NodeSyncManager.SyncTreeManager.setSyncTreesToActiveForTileID( current_tileid );
				ThreadManager.UIProcessQueue.DequeueItem(qEntry); // must dequeue manually, because this process doesn't happen on the Dispatch (UI) Thread.
			}

			public bool IsForcedActive
			{
				set 
				{
					// Each flag setter holds this lock while assigning _State, whose setter takes
					// the same lock again; Monitor locks are re-entrant, so the nested lock does
					// not block.
					lock (this)
					if( value.Equals(true) )
						_State |= WelretoStateMachine.WelretoState.ForceActive;
					else
						_State = _State & ~WelretoStateMachine.WelretoState.ForceActive;
				}
				get 
				{
					return ((_State & WelretoStateMachine.WelretoState.ForceActive) > 0);
				}
			}

			public bool ControlHasFocus
			{
				set 
				{
					lock (this)
					if( value.Equals(true) )
						_State |= WelretoStateMachine.WelretoState.ControlHasFocus;
					else
						_State = _State & ~WelretoStateMachine.WelretoState.ControlHasFocus;
				}
				get
				{
					return ((_State & WelretoStateMachine.WelretoState.ControlHasFocus) > 0);
				}
			}

			public bool IsFormActive
			{
				set
				{
					lock (this)
					if( value.Equals(true) )
						_State |= WelretoStateMachine.WelretoState.FormActive;
					else
						_State = _State & ~WelretoStateMachine.WelretoState.FormActive;
				}
				get
				{
					return ((_State & WelretoStateMachine.WelretoState.FormActive) > 0);
				}
			}

            public bool IsSessionStarted
            {
                set
                {
                    lock (this)
                    if (value.Equals(true))
                        _State |= WelretoStateMachine.WelretoState.SessionActive;
                    else
                        _State = _State & ~WelretoStateMachine.WelretoState.SessionActive;
                }
                get
                {
                    return ((_State & WelretoStateMachine.WelretoState.SessionActive) > 0);
                }
            }

			public bool IsTileEntered
			{
				set
				{
					lock (this)
					if( value.Equals(true) )
						_State |= WelretoStateMachine.WelretoState.TileActive;
					else
						_State = _State & ~WelretoStateMachine.WelretoState.TileActive;
				}
				get
				{
					return ((_State & WelretoStateMachine.WelretoState.TileActive) > 0);
				}
			}

			public bool Active
			{
				// Focus, session and tile flags never change Active. Example: going from 0x10 to
				// 0x11 keeps Active true, so no subsystem change follows.
				get { return (IsForcedActive || (IsFormActive));}
			}

			/// <summary>
			/// Does nothing until Initialize has stored a control; null tiles and tiles without a
			/// timer are skipped.
			/// </summary>
			private static void enable_tile_activity_timers(bool timer_state)
			{
				if (_welreto_control != null && _welreto_control._tiles != null)
				{
					foreach (Tile tile in _welreto_control._tiles)
						if (tile != null && tile._timerActivity != null)
							tile._timerActivity.Enabled = timer_state;
				}
			}

			private static void process_active_state_change(bool value)
			{
				// On activation the queue is enabled before RequestProcess is called, and then
				// tile timers resume; deactivation turns both off without a process request.
				if( value.Equals(true) )
				{
					ThreadManager.UIProcessQueue.Enabled = true;
					ThreadManager.UIProcessQueue.RequestProcess();
					enable_tile_activity_timers(true);
				}
				else
				{
					ThreadManager.UIProcessQueue.Enabled = false;
					enable_tile_activity_timers(false);
				}
			}

			private WelretoStateMachine.WelretoState _State
			{
				get
				{
					return _app_state;
				}
				set
				{
					// Active is read before and after the assignment under one lock, so
					// process_active_state_change fires only on a real transition. Example: with
					// ForceActive set, clearing FormActive leaves Active true and nothing is
					// toggled.
					lock (this)
					{
						// -------- REMEMBER OLD VALUES -----------
						bool oldActiveState = Active;

						// -------- ASSIGN NEW VALUES -----------
						_app_state = value;

						// -------- RECREATE NEW VALUES ---------
						bool newActiveState = Active;

						// -------- IF AN ACTIVITY CHANGE OCCURED, ENABLE/DISABLE SYSTEMS -------
						if (oldActiveState != newActiveState)
						{
							process_active_state_change(newActiveState);
						}
					}
				}
			}
		}

		#region -------------- private data ---------
		/// <summary>
		/// The single state machine behind every static member, created in the static constructor.
		/// </summary>
		static readonly AppState.WelretoStateMachine _welreto_state;
		/// <summary>
		/// Set by Initialize; its tiles are read when activity timers are toggled.
		/// </summary>
		static ValsaVioControl _welreto_control;

		/// <summary>
		/// Only the SessionEnd metric is started and stopped; the SessionStart instance is passed
		/// to its constructor.
		/// </summary>
		static ValsaVio.Measurement.Metrics.SessionStart _sessionStartMetric   = null;
		static ValsaVio.Measurement.Metrics.SessionEnd   _sessionEndMetric     = null;
		static ValsaVio.Measurement.Metrics.TileSession  _tileSessionMetric    = null;
		#endregion

		static AppState()
		{
			_welreto_state = new AppState.WelretoStateMachine();
		}

		public static void StartSession()
		{
			// SessionActive does not affect Active, so this never toggles subsystems. The
			// stop-then-start pairs close any metrics still open from an earlier session before
			// new ones begin, and tile metrics restart only if a tile is entered.
			_welreto_state.IsSessionStarted = true;
			_StopSessionMetric();
			_StartSessionMetric();
            _StopTileMetrics();
            _StartTileMetrics();
		}

        public static void StopSession()
        {
			_welreto_state.IsSessionStarted = false;
            _StopSessionMetric();
            _StopTileMetrics();
        }



        private static void _StartSessionMetric()
        {
			_sessionStartMetric = new ValsaVio.Measurement.Metrics.SessionStart(false);
			_sessionEndMetric = new ValsaVio.Measurement.Metrics.SessionEnd(_sessionStartMetric);
			_sessionEndMetric.Start();
        }

        private static void _StopSessionMetric()
        {
			// When no session metric is open, this only clears the start metric, so StartSession
			// can call it unconditionally.
			_sessionStartMetric = null;
			if(null != _sessionEndMetric)
			{
				_sessionEndMetric.Stop();
				_sessionEndMetric = null;
			}
		}

        public static void EnterTile(string tileId, int tileInstance)
		{
			// The id and instance must be stored before _StartTileMetrics, which reads both;
			// setting the id also queues the sync-tree switch from the previous tile.
			_welreto_state.IsTileEntered = true;
			_welreto_state.CurrentTileID = tileId;
			_welreto_state.CurrentTileInstance = tileInstance;
            _StartTileMetrics();
		}

        public static void LeaveTile()
        {
			_welreto_state.IsTileEntered = false;
            _CloseTileMetrics();
        }

        private static void _StartTileMetrics()
        {
            try
            {
                if (_welreto_state.IsTileEntered)
                {
                    // An open tile metric is closed before a new one is created, so re-entering a
                    // tile or restarting a session does not leave two running.
                    if (null != _tileSessionMetric)
                        _tileSessionMetric.Close();

                    // A null id or the instance -1 stored by LeaveTile means no tile, and no
                    // metric is created.
                    if (null != _welreto_state.CurrentTileID && _welreto_state.CurrentTileInstance > -1)
                    {
                        _tileSessionMetric = new ValsaVio.Measurement.Metrics.TileSession(_welreto_state.CurrentTileID, _welreto_state.CurrentTileInstance);
                        _tileSessionMetric.Start();
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown, so the session and tile calls
                // that use this still complete.
                LOG.WARN(e, "[AppState] Failed to _StartTileMetrics");
            }
        }

        private static void _StopTileMetrics()
        {
            if (null != _tileSessionMetric)
            {
                _tileSessionMetric.Close();
                _tileSessionMetric = null;
            }
        }

        private static void _CloseTileMetrics()
        {
			_StopTileMetrics();
            // Resetting to null and -1 makes later _StartTileMetrics calls skip metric creation
            // until EnterTile stores new values.
            _welreto_state.CurrentTileID = null;
            _welreto_state.CurrentTileInstance = -1;
        }

        public static void ControlGainedFocus()
		{
			_welreto_state.ControlHasFocus = true;
		}

		public static void ControlLostFocus()
		{
			_welreto_state.ControlHasFocus = false;
		}

		public static void FormActivated()
		{
			// FormActive is set first, which can make Active true and enable the queue and timers
			// before the session starts; FormDeactivated mirrors this with StopSession.
			_welreto_state.IsFormActive = true;
            StartSession();
		}

		public static void FormDeactivated()
		{
			_welreto_state.IsFormActive = false;
            StopSession();
        }

		public static void StartUIQueue()
		{
			// ForceActive keeps Active true even when no form is active, so the UI queue keeps
			// running.
			_welreto_state.IsForcedActive = true;
		}

		public static void StopUIQueue()
		{
			_welreto_state.IsForcedActive = false;
		}

        public static void Initialize( ValsaVioControl control )
        {
            _welreto_control = control;
        }
	}
}
