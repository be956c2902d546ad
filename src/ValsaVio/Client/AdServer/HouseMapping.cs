namespace ValsaVio.Client.AdServer
{
	/// <summary>
	/// The house ads' rotation count, kept in the store like a tile's ad count so that it
	/// outlives the instance.
	/// </summary>
	public class HouseMapping : StoreMapper
	{
		public const string STORE_HOUSE = "/user/housemapping";

		public HouseMapping() : base(STORE_HOUSE)
		{
		}

		public int adcount
		{
			get
			{
				int count = get_metadata_value_as_int(TileMapping.STORE_TILE_ADCOUNT);
				return (count == -1) ? 0 : count;
			}
			set { set_metadata_value_as_int(TileMapping.STORE_TILE_ADCOUNT, value); }
		}
	}
}
