/*
 * Wraps a Hashtable as a string-keyed property bag. The table constructor adopts the given
 * Hashtable, or makes a new one for null, and dialPhone fills one with a horizontal-align layout
 * entry.
 */
namespace ValsaVio.Client.WrappedTypes
{
	public class PropertyTable
	{
		public PropertyTable()
		{
			_hashtable = new System.Collections.Hashtable();
		}

		public PropertyTable(System.Collections.Hashtable table)
		{
			if (table == null)
				_hashtable = new System.Collections.Hashtable();
			else
				_hashtable = table;
		}

		public object this[string itemKey]
		{
			get
			{
				return _hashtable[itemKey];
			}
			set
			{
				_hashtable[itemKey] = value;
			}
		}

		private System.Collections.Hashtable _hashtable;

		// for internal use only
		internal System.Collections.Hashtable Hashtable
		{
			get { return _hashtable; }
		}

	}
}
