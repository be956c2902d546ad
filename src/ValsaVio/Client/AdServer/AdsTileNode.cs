using System;
using ValsaVio.Client;

namespace ValsaVio.Client.AdServer
{
	/// <summary>
	/// An AdsTileNode represents a tile composed of many internal ads-nodes
	///  - Each ads-node has its own attributes as well as each tile-node
	///    has its own set of attributes
	/// 
	///  - The ad-nodes are 'sorted' by relative-weights in order to 
	///    provide a weighted API for fetching tile-ads
	/// </summary>
	public class AdsTileNode : AdsStoreNode
	{
		public AdsTileNode(String thisTileNode, AdStore store) : base(thisTileNode, store)
		{
		}

		/// <summary>
		/// Reads the ads from the parent store by this tile's name each time it is called.
		/// </summary>
		public AdsAdNode[] getAds()
		{
			return this._parent_store.getTileAds(this.get_Name());
		}
	}
}
