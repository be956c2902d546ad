/*
 * Builds the gallery once through a lazily created singleton, and rebuilds it on refresh before
 * raising onGallerySynced. Data comes from the store under /gallery. Each child there is a
 * category with a pos value and a tiles folder, and each tile has a name, short and long
 * descriptions and a pos. When the store has no gallery node, a fixed gallery with one category
 * and one tile is used instead. Categories and tiles go both into the RootNode tree and, in the
 * same order, into the flat list that Gallery searches.
 */
namespace ValsaVio.Client
{
	public class GalleryBuilder
	{
		private const string GALLERY_KEY = "/gallery";
		private const string NAME_KEY = "/name";
		private const string SHORT_DESC_KEY = "/desc_short";
		private const string LONG_DESC_KEY = "/desc_long";
		private const string POS_KEY = "/pos";
		private const string TILES_KEY = "/tiles";
		private static GalleryBuilder s_instance = null;

        public event ClientEventHandler onGallerySynced;
		/// <summary>
		/// The first call creates the instance; later calls return the same one.
		/// </summary>
		public static GalleryBuilder getInstance()
		{
			if (s_instance == null)
				s_instance = new GalleryBuilder();
			return s_instance;
		}

		private Gallery _gallery = null;

		private GalleryBuilder()
		{}

		public Gallery getGallery()
		{
			// The first call loads; later calls return the same Gallery until refresh replaces it.
			if (_gallery == null)
				loadGallery();
			return _gallery;
		}

        public void refresh()
        {
            loadGallery();
            // Listeners are notified only after the new gallery has been built.
            if (onGallerySynced != null) onGallerySynced(new ClientEventArgs(this));
        }

		private void loadGallery()
		{
			//If there is no gallery in the store, build temp gallery
			//else build gallery from store.
			IStorageNode gallery_root = ValsaVioControl.Store.getNode(GALLERY_KEY);

			// A missing node and a NullStorageNode both count as no gallery.
			if ((gallery_root == null) || (gallery_root is NullStorageNode))
				buildTempGallery();
			else 
				buildGallery();
		}
	    
        private void buildTempGallery()
        {
            RootNode root = new RootNode();
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            CategoryNode c = new CategoryNode("Featured", 1);
            root.addChild(c);
            TileNode tileA = new TileNode("YELPNIGHT", "Yelp Night Life", "Real people reviewing real night life places in your area!", "Real people reviewing real night life places in your area!", 1);
            list.Add(c);
            list.Add(tileA);
            c.addChild(tileA);
            // Both builders call init only after every child has been added.
            root.init();

            _gallery = new Gallery(list, root);
        }

        private void buildGallery()
        {
			RootNode root = new RootNode();
            System.Collections.ArrayList list = new System.Collections.ArrayList();
			IStorageNode gallery = ValsaVioControl.Store.getNode(GALLERY_KEY);

			//Gallery dir should always exists
			ValsaVio.Diagnostics.CONSTRAINT.ENSURE(gallery != null, "Error loading from store folder " + GALLERY_KEY);

			//for all the categories
			foreach (string key in gallery.childrenKeys)
			{
				// Example: category key "news" gives /gallery/news. Its position is read from
				// /gallery/news/pos, and its tiles sit under /gallery/news/tiles.
				string category_path = GALLERY_KEY + "/" + key;
				IStorageNode category = ValsaVioControl.Store.getNode(category_path);

				//a category folder should always exists
				ValsaVio.Diagnostics.CONSTRAINT.ENSURE(category != null, "Error loading from store folder " + category_path);

				IStorageNode order = ValsaVioControl.Store.getNode(category_path + POS_KEY);

				//a category folder should always have a position key
				ValsaVio.Diagnostics.CONSTRAINT.ENSURE(order != null, "Error loading from store folder " + category_path + POS_KEY);

                IStorageNode tiles = ValsaVioControl.Store.getNode(category_path + TILES_KEY);

                //a category folder should always have a tiles folder
				ValsaVio.Diagnostics.CONSTRAINT.ENSURE(tiles != null, "Error loading from store folder " + category_path + TILES_KEY);

                // The pos value is unboxed to int, so a stored value that is not a boxed int
                // throws here.
                CategoryNode c = new CategoryNode(key, (int)order.value);
                root.addChild(c);
                list.Add(c);

				//for all the tiles
				foreach (string key1 in tiles.childrenKeys)
				{
					// The literal "/tiles/" equals TILES_KEY plus a slash. Tile key "t1" reads its
					// name from /gallery/news/tiles/t1/name.
					string tile_path = category_path + "/tiles/" + key1;
					IStorageNode name = ValsaVioControl.Store.getNode(tile_path + NAME_KEY);

					//a tile folder should always have a name key
					ValsaVio.Diagnostics.CONSTRAINT.ENSURE(name != null, "Error loading from store folder " + tile_path + NAME_KEY);

					IStorageNode short_desc = ValsaVioControl.Store.getNode(tile_path + SHORT_DESC_KEY);

					//a tile folder should always have a short_desc key
					ValsaVio.Diagnostics.CONSTRAINT.ENSURE(short_desc != null, "Error loading from store folder " + tile_path + SHORT_DESC_KEY);

					IStorageNode long_desc = ValsaVioControl.Store.getNode(tile_path + LONG_DESC_KEY);

					//a tile folder should always have a long_desc key
					ValsaVio.Diagnostics.CONSTRAINT.ENSURE(long_desc != null, "Error loading from store folder " + tile_path + LONG_DESC_KEY);

					IStorageNode tile_order = ValsaVioControl.Store.getNode(tile_path + POS_KEY);

					//a tile folder should always have a position key
					ValsaVio.Diagnostics.CONSTRAINT.ENSURE(tile_order != null, "Error loading from store folder " + tile_path + POS_KEY);

                    // A tile with any of its four values stored as a NullStorageNode is skipped.
                    // Its category is still added, even if that leaves it empty.
                    if ((name is NullStorageNode) || (short_desc is NullStorageNode) ||
                        (long_desc is NullStorageNode) || (tile_order is NullStorageNode))
                    {
                        continue;
                    }

                    // The as casts turn non-string descriptions into null, while the position must
                    // unbox to int.
                    TileNode t = new TileNode(key1, name.value as string, short_desc.value as string, long_desc.value as string, (int)tile_order.value);
                    list.Add(t);
                    c.addChild(t);
				}
			}
            root.init();
            _gallery = new Gallery(list, root);
        }
	}
}
