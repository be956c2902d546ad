using GARREREN.LORRILIO.Utilities;
using System.Drawing;

namespace GARREREN.LORRILIO.PocketPiccolo {
	/// <summary>
	/// Caches bitmaps by path, size and type so they load faster.
	/// </summary>
	public interface IImageCache {
		/// <summary>
		/// Entries are keyed by path, width, height and type together; a match on path alone does
		/// not find a different size.
		/// </summary>
		Bitmap GetImage(string path, int width, int height, int type);
		void AddImage(Bitmap bitmap, string path, int width, int height, int type);
		void BitmapChanged(string path, int width, int height, int type);
		/// <summary>
		/// Marks every cached size and type of the file at this path as changed.
		/// </summary>
		void BitmapChanged(string path);
	}
}
