/*
 * Holds the gallery's flat node list and root, and applies clicks and searches to them. The list
 * keeps each category followed by its tiles, and prune relies on that order to reveal a category
 * when one of its tiles matches. Clicks keep at most one category open: opening a collapsed one
 * first closes the one remembered in _expanded_node.
 */
using System.Collections;

namespace ValsaVio.Client
{
	public class Gallery
	{
		public Gallery(ArrayList gallery_list, RootNode gallery_root)
		{
			_gallery_list = gallery_list;
			_gallery_root = gallery_root;
		}

        public RootNode Root
        {
            get { return _gallery_root; }
        }

        public bool OnClick(GalleryNode node)
        {
			if (node.Collapsed) 
            {
                // The earlier category is closed and refreshed first, so only the newly opened one
                // stays expanded.
                if (_expanded_node != null && _expanded_node.Expanded)
                {
                    _gallery_root.collapse(_expanded_node);
                    _expanded_node.Expanded = false;
                    _expanded_node.refresh();
                }
                node.Expanded = true;
                _expanded_node = node as CategoryNode;
				_gallery_root.expand(node as CategoryNode);
			}
			else 
            {
                node.Expanded = false;
				_gallery_root.collapse(node as CategoryNode);
			}
            (node as CategoryNode).refresh();
			return true;
		}

        /// <summary>
        /// Collapses and then re-expands the iterator's current category.
        /// </summary>
        public void refreshCategory()
        {
            CategoryNode category = _gallery_root.getIterator().getCurrCategory();
            _gallery_root.collapse(category);
            _gallery_root.expand(category);
        }

        public bool OnSearch(string query)
        {
            // Returns true when at least one tile matched. swap is called either way.
            bool draw_needed = prune(query);
            _gallery_root.swap();
            return draw_needed;
        }
        
        public void OnClear()
        {
                _gallery_root.swap();
        }

        /// <summary>
        /// The query is used as a regular expression, not as literal text, so characters such as
        /// '.' or '*' change what matches; a malformed pattern is matched as literal text.
        /// </summary>
        protected bool prune(string query)
        {
            bool draw_needed = false;
            System.Text.RegularExpressions.Regex regex;
            try
            {
                regex = new System.Text.RegularExpressions.Regex(query, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch (System.ArgumentException)
            {
                regex = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(query), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            GalleryNode curr_category = null;
            foreach (GalleryNode node in _gallery_list)
            {
                // Every node starts pruned and every category collapsed. A matching tile unprunes
                // itself and the last category seen before it. For example, a match under category
                // A leaves A and that tile shown, while a category with no matches stays pruned.
                node.Pruned = true;
                if (node.Category == true)
                {
                    node.Expanded = false;
                    curr_category = node;
                }
                else
                {
                    System.Text.RegularExpressions.Match match = regex.Match(node.ToString());
                    if(match.Success == true)
                    {
                        node.Pruned = false;
                        curr_category.Pruned = false;
                        draw_needed = true;
                    }
                }
            }
            return draw_needed;
        }

		private RootNode		_gallery_root;
        private ArrayList       _gallery_list;
        private CategoryNode    _expanded_node;
	}
}
