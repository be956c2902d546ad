namespace ValsaVio.Client
{
	/// <summary>
	/// A tile offered in the gallery, shown indented under its category.
	/// </summary>
	public class TileNode : GalleryNode
	{
		private string _id;
		private string _short_desc;
		private string _long_desc;
		private CategoryNode _parent;

		public TileNode(string id, string name, string shortDesc, string longDesc, int pos) : base(name, pos)
		{
			_id = id;
			_short_desc = shortDesc;
			_long_desc = longDesc;
		}

		internal CategoryNode ParentCategory
		{
			get { return _parent; }
			set { _parent = value; }
		}

		public string getShortDesc()
		{
			return _short_desc;
		}

		/// <summary>
		/// True when the tile list maps this tile to a slot.
		/// </summary>
		public bool InZoomSpace()
		{
			TileMapping tileMap = TileListMapping.GetTile(_id);
			return tileMap != null && tileMap.tilenumber != -1;
		}

		/// <summary>
		/// What the detail view and the slot grid need; a gallery tile has no sender or message.
		/// </summary>
		internal static TileSummary getTileSummary(TileNode node)
		{
			TileSummary summary = new TileSummary();
			summary.TileID = node._id;
			summary.Name = node._name;
			summary.Description = node._long_desc;
			return summary;
		}

		/// <summary>
		/// The text the gallery search matches: the name and both descriptions.
		/// </summary>
		public override string ToString()
		{
			return _name + "\n" + _short_desc + "\n" + _long_desc;
		}

		protected override void buildDrawable()
		{
			Image joint = new Image(ValsaVioControl.Store.BitmapItem("/UI/Common/" + Constants.STORE_LINE_JOINT));
			_drawable = new GalleryNodeLine(this, _parent.Root, joint, 14);
		}
	}
}
