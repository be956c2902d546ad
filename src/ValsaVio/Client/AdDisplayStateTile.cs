/*
 * Implements IAdDisplay with members that do nothing, reached through a singleton created in the
 * static constructor, so a caller holding an IAdDisplay can load, unload or toggle fast mode with
 * no effect.
 */
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Client.AdServer;

namespace ValsaVio.Client
{
    public class AdDisplayStateTile : IAdDisplay
    {
        //--------------------
        // Singleton

        private static AdDisplayStateTile _singleton_ad_display;

        //--------------------
        // Static Constructor

        static AdDisplayStateTile() { _singleton_ad_display = new AdDisplayStateTile(); }
        public static IAdDisplay Singleton { get { return _singleton_ad_display; } }

        //--------------------
        // Constructor

        private AdDisplayStateTile()
        {
        }

        //--------------------
        // Public Methods

        public void EnableFastMode(bool on)
        {
        }

        public void LoadAd(ref FullNode fn)
        {
        }

        public void UnloadAd()
        {
        }
    }
}
