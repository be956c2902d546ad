namespace ValsaVio.Client
{
	/// <summary>
	/// Position in the nodes the gallery root has on show. The moves stop at either end and
	/// return false there.
	/// </summary>
	public class GalleryIterator
	{
		private RootNode _root;
		private GalleryNode _current;

		internal GalleryIterator(RootNode root)
		{
			_root = root;
		}

		public GalleryNode Current
		{
			get { return _current; }
			set { _current = value; }
		}

		public bool MoveNext()
		{
			int i = _root.Shown.IndexOf(_current);
			if (i + 1 >= _root.Shown.Count)
				return false;
			_current = (GalleryNode)_root.Shown[i + 1];
			return true;
		}

		public bool MovePrev()
		{
			int i = _root.Shown.IndexOf(_current);
			if (i <= 0)
				return false;
			_current = (GalleryNode)_root.Shown[i - 1];
			return true;
		}

		/// <summary>
		/// Back to the first node on show; with none on show (a search that found nothing) the
		/// current node stays.
		/// </summary>
		public void Reset()
		{
			if (_root.Shown.Count > 0)
				_current = (GalleryNode)_root.Shown[0];
		}

		public GalleryIterator clone()
		{
			GalleryIterator iterator = new GalleryIterator(_root);
			iterator._current = _current;
			return iterator;
		}

		/// <summary>
		/// The current node if it is a category, else the category of the current tile.
		/// </summary>
		public CategoryNode getCurrCategory()
		{
			if (_current is TileNode)
				return (_current as TileNode).ParentCategory;
			return _current as CategoryNode;
		}

		public void setCurrAsCategory()
		{
			_current = getCurrCategory();
		}
	}
}
