/*
 * Chooses the next ad for a tile in three tiers: a rotation over that tile's own ads, then a
 * rotation over house ads, then the store's default ad. Each rotation takes a mapping's counter
 * modulo the list length and then increments the counter. A separate method builds an inventory
 * request keyed by every distinct tile id.
 */
using System;
using System.Collections;

namespace ValsaVio.Client.AdServer
{
    public class SimpleAdLogic : IAdLogic
    {
		public static readonly string HOUSEID = "HOUSE";

        public IAdNode getNextAd(String TileID)
        {
			IAdNode retVal = null;
			// get the tile associated ads
			ArrayList associated = GlobalAdStore.SingletonAdStore.getTileAdsAsArrayList(TileID);
			retVal = SimpleAdLogic.getNextTileAdViaRoundRobin(associated, TileID);
			if (retVal != null)
				return retVal;
			// get the House Ads
			ArrayList outAds = GlobalAdStore.SingletonAdStore.getHouseAdsAsArrayList();
			//Select next house ad
			retVal = SimpleAdLogic.getNextHouseAdViaRoundRobin(outAds);

			if (retVal != null)
				return retVal;

			return GlobalAdStore.SingletonAdStore.getDefaultAd();
                
		}

		static private IAdNode getNextHouseAdViaRoundRobin(IList ads)
		{
			HouseMapping wrap = new HouseMapping();

			int count = wrap.adcount;
			if (ads != null)
			{
				int arrayCount = ads.Count;
				if (arrayCount > 0)
				{
					// Example: a counter of 7 over 3 ads picks index 1 and stores 8, so successive
					// calls walk the list and wrap around.
					AdsAdNode node = ads[count % arrayCount] as AdsAdNode;
					wrap.adcount = count + 1;
					return new RealAdNode(node);;
				}
			}
			return null;
		}
		static private IAdNode getNextTileAdViaRoundRobin(IList ads, String tileid)
		{

			// An unknown tile gives a null mapping, which skips the tile ads and lets getNextAd
			// fall through to house ads.
			TileMapping wrap = TileListMapping.GetTile(tileid);

			if (wrap != null)
			{
				int count = wrap.adcount;
				if (ads != null)
				{
					int arrayCount = ads.Count;
					if (arrayCount > 0)
					{
						AdsAdNode node = ads[count % arrayCount] as AdsAdNode;
						wrap.adcount = count + 1;
						return new RealAdNode(node);;
					}
				}
			}
			return null;
		}

		public static readonly string DEFAULT_TILE_ID = "DEFAULT";

		public System.Collections.Hashtable getNewAdInventoryRequest()
		{
			Hashtable ht = new Hashtable ();
			int Inventory_Command_Request = 10;
			TileMapping[] mappings = TileListMapping.GetTiles();
			
			foreach(TileMapping mapping in mappings)
			{
				// A repeated tile id keeps only its first entry, since Hashtable.Add throws on a
				// duplicate key.
				if (ht.ContainsKey(mapping.id))
					continue;
				ht.Add(mapping.id, Inventory_Command_Request.ToString());
			}

			return ht ;
		}
	}
}
