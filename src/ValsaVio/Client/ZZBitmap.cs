namespace ValsaVio.Client
{
	using System;
	using System.Drawing;
	using System.IO;
	using GARREREN.LORRILIO.PocketPiccolo;

	/// <summary>
	/// The value of "bitmap" store nodes. A path-backed bitmap is read when first used and kept in
	/// the library's ImageCache, with its sized copies; when the file can't be read the error image
	/// stands in. Stream and Bitmap ones are held in memory.
	/// </summary>
	public class ZZBitmap
	{
		public const int SCALE_STRETCH = 0;
		public const int SCALE_CROP = 1;

		private readonly string _path;
		private readonly Bitmap _bitmap;
		private readonly int _sizedWidth = -1;
		private readonly int _sizedHeight = -1;
		private ZZBitmap _errorImage;
		private bool _unreadable;

		public ZZBitmap(string path)
		{
			_path = path;
		}

		/// <summary>
		/// The file stretched to width by height.
		/// </summary>
		public ZZBitmap(string path, int width, int height)
		{
			_path = path;
			_sizedWidth = width;
			_sizedHeight = height;
		}

		public ZZBitmap(string path, ZZBitmap errorImage)
		{
			_path = path;
			_errorImage = errorImage;
		}

		public ZZBitmap(Stream stream)
		{
			_bitmap = new Bitmap(stream);
		}

		public ZZBitmap(Bitmap bitmap)
		{
			_bitmap = bitmap;
		}

		/// <summary>
		/// The image at its own size (or at the size given to the constructor); the error image's
		/// when the file can't be read; may be null.
		/// </summary>
		public Bitmap Bitmap
		{
			get
			{
				if (_sizedWidth > 0 && _sizedHeight > 0)
					return GetBitmap(_sizedWidth, _sizedHeight, SCALE_STRETCH);
				return _Original();
			}
		}

		public int Width
		{
			get { Bitmap b = Bitmap; return (b == null) ? 0 : b.Width; }
		}

		public int Height
		{
			get { Bitmap b = Bitmap; return (b == null) ? 0 : b.Height; }
		}

		/// <summary>
		/// The image at width by height, stretched (SCALE_STRETCH) or cut from its top left corner
		/// (SCALE_CROP); null when there is no image or the size is empty.
		/// </summary>
		public Bitmap GetBitmap(int width, int height, int scaleMode)
		{
			Bitmap original = _Original();
			if (original == null || width <= 0 || height <= 0)
				return null;
			if (original.Width == width && original.Height == height)
				return original;

			string key = _CacheKey;
			Bitmap sized = ImageCache.Instance.GetImage(key, width, height, scaleMode);
			if (sized != null)
				return sized;

			if (scaleMode == SCALE_CROP)
			{
				sized = new Bitmap(width, height);
				using (Graphics g = Graphics.FromImage(sized))
					g.DrawImage(original, new Rectangle(0, 0, width, height), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
			}
			else
				sized = new Bitmap(original, width, height);
			ImageCache.Instance.AddImage(sized, key, width, height, scaleMode);
			return sized;
		}

		public ZZBitmap Copy()
		{
			ZZBitmap copy;
			if (_path == null)
				copy = new ZZBitmap((_bitmap == null) ? null : (Bitmap)_bitmap.Clone());
			else
				copy = new ZZBitmap(_path, _sizedWidth, _sizedHeight);
			copy._errorImage = _errorImage;
			return copy;
		}

		public ZZBitmap GetErrorImage()
		{
			return _errorImage;
		}

		public void SetErrorImage(ZZBitmap errorImage)
		{
			_errorImage = errorImage;
		}

		/// <summary>
		/// The file path (null for an in-memory bitmap).
		/// </summary>
		public override string ToString()
		{
			return _path;
		}

		private string _CacheKey
		{
			get { return (_path != null) ? _path : "#" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
		}

		private Bitmap _Original()
		{
			if (_path == null)
				return _bitmap;

			Bitmap b = _unreadable ? null : ImageCache.Instance.GetImage(_path, 0, 0, SCALE_STRETCH);
			if (b == null && !_unreadable)
			{
				try
				{
					b = new Bitmap(new MemoryStream(File.ReadAllBytes(_path)));
				}
				catch (Exception)
				{
					ValsaVio.Diagnostics.LOG.INFO("Failed to read store image: " + _path);
					_unreadable = true;
				}
				ImageCache.Instance.AddImage(b, _path, 0, 0, SCALE_STRETCH);
			}
			if (b == null && _errorImage != null)
				return _errorImage.Bitmap;
			return b;
		}
	}
}
