/*
 * Base for gallery entries holding a name, an order position, category, expanded and pruned flags,
 * and a drawable built lazily on first request. Subclasses fill _drawable in buildDrawable, and
 * clearDrawable drops it so the next getDrawable rebuilds it.
 */
namespace ValsaVio.Client
{
    public abstract class GalleryNode
    {
        protected Drawable _drawable;
        protected string _name;
        protected int _pos = 0;
        protected bool _expanded = false;
        /// <summary>
        /// Nothing here sets this flag, so Category stays false and Tile true unless a subclass
        /// sets it.
        /// </summary>
        protected bool _category = false;
        protected bool _pruned = false;
        protected bool _built = false;

        public GalleryNode(string name, int pos)
        {
            _name = name;
            _pos = pos;
        }

        public virtual Drawable getDrawable()
        {
            if (!_built)
            {
                // The flag is set before building, so a rebuild happens only after clearDrawable;
                // buildDrawable must assign _drawable because focusable is set on it next.
                _built = true;
                buildDrawable();
                _drawable.focusable = true;
            }
            return _drawable;
        }

        // can be used to lazy-build drawable
        protected abstract void buildDrawable();

        public void clearDrawable()
        {
            _drawable = null;
            _built = false;
        }

        /// <summary>
        /// Only the pruned and expanded flags are cleared; the cached drawable and category flag
        /// are kept.
        /// </summary>
        public virtual void Reset()
        {
            _pruned = false;
            _expanded = false;
        }

        public bool Pruned
        {
            get { return _pruned; }
            set { _pruned = value; }
        }

        public bool Expanded
        {
            get { return _expanded; }
            set { _expanded = value; }
        }

        public string Name
        {
            get { return _name; }
        }

        public int Order
        {
            get { return _pos; }
        }

        public bool Collapsed
        {
            get { return !_expanded; }
        }

        public bool Category
        {
            get { return _category; }
        }

        public bool Tile
        {
            get { return !_category; }
        }

    }
}
