/*
 * Keeps one process-wide instance that passes ad requests on to an IAdLogic supplied once through
 * Init, and both request methods throw AdServerException until Init has run.
 */
using System;

namespace ValsaVio.Client.AdServer
{
    public delegate void ReportAdClick(IAdNode ad);
    public delegate void ReportAdClickEvent(object sender, IAdNode Ad);
    public class AdManager
    {
		private static readonly AdManager singleton_ad_manager = new AdManager();

		/// <summary>
		/// An explicit static constructor stops the type from being marked beforefieldinit, so the
		/// instance is built when the type is first used.
		/// </summary>
		static AdManager()
		{
		}

		public static AdManager SingletonAdManager
		{
            get { return singleton_ad_manager; }
		}

		private bool isReady = false;
        private IAdLogic ad_logic;
		
		private AdManager()
		{
		}

		/// <summary>
		/// Only the first call with a non-null logic takes effect, and any later call is ignored,
		/// even one passing null.
		/// </summary>
		public void Init(IAdLogic adLogic)
		{
			if (!isReady)
			{
				if (adLogic == null)
					throw new System.ArgumentNullException("adLogic");

				ad_logic = adLogic;

				isReady = true;
			}
			
		}

		public IAdNode GetAdForTile(String tilename)
		{
			if (!isReady)
				throw new AdServerException("Must Init AdManager first");

			return ad_logic.getNextAd(tilename);
		}

		public System.Collections.Hashtable NewAdInventoryRequest()
		{
			if (!isReady)
				throw new AdServerException("Must Init AdManager first");
			return ad_logic.getNewAdInventoryRequest();

		}
    }
}
