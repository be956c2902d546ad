using System.Collections;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
	/// <summary>
	/// Top of the gallery tree: the categories in position order. Its drawable is a vertical group
	/// of the nodes on show, each category followed by its tiles while it is expanded. After
	/// swap() only the nodes left unpruned by a search are on show; swap() again or reset() shows
	/// them all.
	/// </summary>
	public class RootNode
	{
		/// <summary>
		/// Raised when a node's line is tapped; the sender is the GalleryNode.
		/// </summary>
		public event ClientEventHandler OnMouseDown;

		private ArrayList _categories = new ArrayList();
		private ArrayList _shown = new ArrayList();
		private Group _drawable;
		private GalleryIterator _iterator;
		private bool _searching = false;

		public void addChild(CategoryNode category)
		{
			category.Root = this;
			AddInOrder(_categories, category);
		}

		public void init()
		{
			_drawable = new Group();
			_drawable.setLayout(Layout.vertical);
			_iterator = new GalleryIterator(this);
			rebuild();
		}

		public void expand(CategoryNode category)
		{
			rebuild();
		}

		public void collapse(CategoryNode category)
		{
			rebuild();
		}

		/// <summary>
		/// Switches between all nodes and the search results; the iterator starts again at the top.
		/// </summary>
		public void swap()
		{
			_searching = !_searching;
			rebuild();
			_iterator.Reset();
		}

		/// <summary>
		/// Back to all nodes with every category closed and nothing pruned.
		/// </summary>
		public void reset()
		{
			_searching = false;
			foreach (CategoryNode category in _categories)
			{
				category.Reset();
				category.refresh();
				foreach (TileNode tile in category.Tiles)
					tile.Reset();
			}
			rebuild();
		}

		public Drawable getDrawable()
		{
			return _drawable;
		}

		public GalleryIterator getIterator()
		{
			return _iterator;
		}

		internal ArrayList Shown
		{
			get { return _shown; }
		}

		internal void MouseDownOn(GalleryNode node)
		{
			if (OnMouseDown != null)
				OnMouseDown(new ClientEventArgs(node));
		}

		/// <summary>
		/// Nodes of equal position keep the order they were added in.
		/// </summary>
		internal static void AddInOrder(ArrayList list, GalleryNode node)
		{
			int i = list.Count;
			while (i > 0 && ((GalleryNode)list[i - 1]).Order > node.Order)
				i--;
			list.Insert(i, node);
		}

		private void rebuild()
		{
			// The node lines carry no ids, so the canvas tables need no update.
			_drawable.RemoveAllChildren();
			_shown.Clear();
			foreach (CategoryNode category in _categories)
			{
				if (_searching && category.Pruned)
					continue;
				show(category);
				if (category.Expanded)
					foreach (TileNode tile in category.Tiles)
						if (!_searching || !tile.Pruned)
							show(tile);
			}
			// Positions are needed at once: the gallery canvas reads each node's y.
			_drawable.ValidateLayout();
			if (!_shown.Contains(_iterator.Current))
				_iterator.Reset();
		}

		private void show(GalleryNode node)
		{
			_shown.Add(node);
			_drawable.appendChild(node.getDrawable());
		}
	}

	/// <summary>
	/// The line of one gallery node: a bitmap and the node's name. A tap goes to the root's
	/// OnMouseDown and leaves the focus with the gallery canvas.
	/// </summary>
	internal class GalleryNodeLine : Group
	{
		private GalleryNode _node;
		private RootNode _root;

		internal GalleryNodeLine(GalleryNode node, RootNode root, Image image, int indent)
		{
			_node = node;
			_root = root;
			Hashtable attributeMap = new Hashtable();
			attributeMap.Add("vertical-align", "middle");
			attributeMap.Add("padding-horizontal", "4");
			attributeMap.Add("margin-top", "2");
			attributeMap.Add("margin-bottom", "2");
			attributeMap.Add("margin-left", indent.ToString());
			setLayout(Layout.horizontal, attributeMap);
			appendChild(image);
			Text name = new Text(node.Name);
			name.font = new Font("Segoe Condensed", 10, System.Drawing.FontStyle.Regular);
			appendChild(name);
		}

		public override bool OnClick()
		{
			_root.MouseDownOn(_node);
			return true;
		}
	}
}
