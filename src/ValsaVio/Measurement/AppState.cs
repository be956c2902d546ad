/*
 * Tracks the metrics session for the app and the session for the current tile, driven by app and
 * tile lifecycle events. Initialize must run first: metrics stay off unless the global setting is
 * "true" or "1" in any case, and while off every other method returns at once. At most one app
 * session and one tile session exist, and starting a new one ends the previous one.
 */
using System;

namespace ValsaVio.Measurement
{
    public class AppState
    {
        public static void Initialize()
        {
            //----- find whether metrics logging is enabled or not
            string s = ValsaVio.Client.GlobalStore.Root.getNode("/system/network/enablemetrics").value as string;
            if (s != null)
            {
                string t = s.ToLower();
                if (t == "true" || t == "1")
                    _enableMetrics = true;
            }
        }

        static bool    _enableMetrics = false;
        static Metrics.Session      _session = null;
        static Metrics.TileSession  _tileSession = null;


        public static void StartSession()
        {
            if (! _enableMetrics)   return;

            // An existing session is stopped before it is replaced, so two sessions never run at
            // once.
            if(_session != null)    _session.Stop();

            _session = Metrics.CreateSession();
            _session.Start();
        }

        public static void StopSession()
        {
            if (! _enableMetrics)   return;

            // The tile session is closed before the app session stops.
            LeaveTile();

            if (_session != null)
            {
                _session.Stop();
                _session = null;
            }
        }

        public static void EnterTile(string tileId, int tileInstance)
        {
            if (!_enableMetrics)    return;

            // Entering a tile closes the previous tile session, so tile sessions never overlap.
            if( _tileSession != null ) _tileSession.Close();

            _tileSession = Metrics.CreateTileSession( tileId, tileInstance );
            _tileSession.Start();
        }

        public static void LeaveTile()
        {
            if (!_enableMetrics) return;

            if( _tileSession != null )
            {
                _tileSession.Close();
                _tileSession = null;
            }
        }

        public static void GainedFocus()
        {
            if (!_enableMetrics) return;

            // Focus changes pause and resume the existing sessions without creating or discarding
            // them.
            if( _session != null ) _session.Start();
            if( _tileSession != null ) _tileSession.Start();
        }

        public static void LostFocus()
        {
            if (!_enableMetrics) return;

            if( _session != null ) _session.Stop();
            if( _tileSession != null ) _tileSession.Stop();
        }
    }
}
