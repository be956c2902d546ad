// Stands in for the missing zoomable-UI library: its bitmap cache behind IImageCache.
using System.Drawing;
using GARREREN.LORRILIO.Utilities;

namespace GARREREN.LORRILIO.PocketPiccolo {
	/// <summary>
	/// Bitmaps keyed by (path, width, height, type), least recently used dropped first once the
	/// estimated memory (width * height * 4 bytes each) passes MaxMemory.
	/// </summary>
	public class ImageCache : IImageCache {
		private static readonly ImageCache instance = new ImageCache();
		private readonly LruCache<(string, int, int, int), Bitmap> cache = new LruCache<(string, int, int, int), Bitmap>(4 * 1024 * 1024);

		public static ImageCache Instance {
			get { return instance; }
		}

		/// <summary>Upper bound of the cached bitmaps, in bytes.</summary>
		public int MaxMemory {
			get { lock (cache) return (int)cache.MaxCost; }
			set { lock (cache) cache.MaxCost = value; }
		}

		public Bitmap GetImage(string path, int width, int height, int type) {
			Bitmap bitmap;
			lock (cache) return cache.TryGet((path, width, height, type), out bitmap) ? bitmap : null;
		}

		public void AddImage(Bitmap bitmap, string path, int width, int height, int type) {
			if (bitmap == null) return;
			lock (cache) cache.Put((path, width, height, type), bitmap, (long)bitmap.Width * bitmap.Height * 4);
		}

		public void BitmapChanged(string path, int width, int height, int type) {
			lock (cache) cache.Remove((path, width, height, type));
		}

		public void BitmapChanged(string path) {
			lock (cache) {
				foreach (var key in cache.Keys) {
					if (key.Item1 == path) cache.Remove(key);
				}
			}
		}
	}
}
