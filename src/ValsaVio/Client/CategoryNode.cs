using System.Collections;

namespace ValsaVio.Client
{
	/// <summary>
	/// A gallery category: its tiles in position order, shown under a line with an open or closed
	/// sign and the category name.
	/// </summary>
	public class CategoryNode : GalleryNode
	{
		private ArrayList _tiles = new ArrayList();
		private RootNode _root;
		private Image _sign;

		public CategoryNode(string name, int pos) : base(name, pos)
		{
			_category = true;
		}

		internal RootNode Root
		{
			get { return _root; }
			set { _root = value; }
		}

		internal ArrayList Tiles
		{
			get { return _tiles; }
		}

		public void addChild(TileNode tile)
		{
			tile.ParentCategory = this;
			RootNode.AddInOrder(_tiles, tile);
		}

		/// <summary>
		/// Shows the sign that matches Expanded.
		/// </summary>
		public void refresh()
		{
			if (_sign != null)
				_sign.ZZBitmap = ValsaVioControl.Store.BitmapItem("/UI/Common/" +
					(_expanded ? Constants.STORE_TREE_BUTTON_EXPANDED : Constants.STORE_TREE_BUTTON_COLLAPSED));
		}

		protected override void buildDrawable()
		{
			_sign = new Image();
			refresh();
			_drawable = new GalleryNodeLine(this, _root, _sign, 2);
		}
	}
}
