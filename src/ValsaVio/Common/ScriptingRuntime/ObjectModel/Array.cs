/*
 * Implements the script Array object on top of a SparseArray of element wrappers, plus a comparer
 * that lets a script function order elements. Each element stored by the AddElement helpers is
 * wrapped in a writable, indirect ScriptObject, so index lookups return those wrappers rather than
 * raw values. Several script methods are built from others: shift and unshift both go through
 * splice, and concat and slice build their results through push. Iteration is a state machine
 * shared by Reset, MoveNext and Current that walks element indexes first and then the named
 * properties held by the base object.
 */
using System;
using System.Collections;
using ValsaVio.Runtime;
using ValsaVio.Runtime.Interop;
using System.Text;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	public class ScriptArray : ScriptObject
	{
		#region Fields
		/// <summary>
		/// Element storage; every entry this class writes here through Insert or Add is a
		/// ScriptObject wrapper made by AddElement or taken from this same array.
		/// </summary>
		private SparseArray _sparr;
		/// <summary>
		/// True from Reset until iteration runs out; while it is false, Current returns null and
		/// MoveNext returns false.
		/// </summary>
		private Boolean isEnumerating = false;
		/// <summary>
		/// Index of the current element during iteration; it is -1 right after Reset, and once it
		/// reaches Count, iteration has moved on to the base object's properties.
		/// </summary>
		private Int32 enumIndex = -1;
		#endregion

		#region Constructors
		public ScriptArray()
		{
			_sparr = new SparseArray();
			flags |= Flags.DontUnboxInBindingLayer;
		}

		public ScriptArray(Int32 length)
		{
			_sparr = new SparseArray(length);
			flags |= Flags.DontUnboxInBindingLayer;
		}

		/// <summary>
		/// The given flags go to the base, and DontUnboxInBindingLayer is added on top of them, as
		/// the other constructors do.
		/// </summary>
		public ScriptArray(Int32 length, Flags flags) : base(flags)
		{
			_sparr = new SparseArray(length);
			this.flags |= Flags.DontUnboxInBindingLayer;
		}
		#endregion

		#region Overriden Methods
		/// <summary>
		/// An array is its own value, so unwrapping it yields the same object.
		/// </summary>
		public override Object getValue()
		{
			return this;
		}

		public override String ToString()
		{
			return toString();
		}

		/// <summary>
		/// Joins the elements with commas, appends a comma, adds each named property's value
		/// followed by a comma, then removes the last comma. Example: elements 1 and 2 with no
		/// properties give "1,2," before trimming and "1,2" after; an empty array gives "," and
		/// then "".
		/// </summary>
		public override String toString()
		{
			StringBuilder buffer = new StringBuilder();

			buffer.Append(ArrayString(","));
			buffer.Append(",");
				
			if (properties != null)
			{			
				foreach (DictionaryEntry entry in properties)
					buffer.Append(ScriptConvert.toString(entry.Value)).Append(',');
			}

			String str = buffer.ToString();

			if (str.Length > 0)
				str = str.Remove(str.LastIndexOf(','), 1);

			return str;
		}

		/// <summary>
		/// Converts each entry that the SparseArray enumerates with ScriptConvert.toString and
		/// writes it followed by the separator, then strips the final separator. An entry whose
		/// text is "null" is written as empty but keeps its separator, so 1, null, 3 with "," gives
		/// "1,,3," and then "1,,3".
		/// </summary>
		private String ArrayString(String separator)
		{
			StringBuilder buffer = new StringBuilder();

			foreach (Object o in _sparr)
			{
				String s = ScriptConvert.toString(o);

				if (s != "null")
					buffer.Append(s);

				buffer.Append(separator);
			}

			String str = buffer.ToString();
						
			if (str.Length > 0)
				str = str.Remove(str.LastIndexOf(separator), separator.Length);

			return str;
		}

		public override String getClassName()
		{
			return "Array";
		}
		#endregion

		#region Script Overloaded Methods
		#region Iteration
		/// <summary>
		/// Rewinds the element index and clears the inherited property enumerator. Because
		/// isEnumerating starts false, MoveNext returns false until this has been called.
		/// </summary>
		[ScriptExport]
		public override void Reset()
		{
			enumIndex = -1;		// Restart the indexing

			enumerator = null;	// Restart the hash iteration
			isEnumerating = true;
		}

		/// <summary>
		/// Steps through element indexes 0 to Count-1 first; when they run out, it calls base.Reset
		/// and continues with base.MoveNext over the properties. With two elements, the first two
		/// calls return true at indexes 0 and 1, the third switches to properties, and iteration
		/// ends when base.MoveNext returns false.
		/// </summary>
		[ScriptExport]
		public override Boolean MoveNext()
		{
			Boolean more = false;
			
			// See if we are iterating the array or hash
			if (isEnumerating && enumIndex < _sparr.Count)
			{
				enumIndex++;

				if ((more = enumIndex < _sparr.Count))
					return more;
				
				// Done with array, start property enumeration
				base.Reset();
				// A null enumerator after base.Reset means there are no properties, which ends
				// iteration here.
				if (enumerator == null)
					isEnumerating = false;	// No properties, too, terminate
			}

			if (isEnumerating)
			{
				more = base.MoveNext();

				if (!more)
					isEnumerating = false;	// No properties left, stop iteration
			}

			return more;
		}

		/// <summary>
		/// During the element phase this yields the element index, not the element; in the property
		/// phase it yields base.Current, and it yields null when no iteration is active.
		/// </summary>
		[ScriptExport]
		public override Object Current
		{
			get
			{
				if (!isEnumerating)
					return null;
						
				if (enumIndex < _sparr.Count)
					return enumIndex;
					
				return base.Current;
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Reads and writes the SparseArray Length directly; pop and splice shrink the array by
		/// assigning to it.
		/// </summary>
		[ScriptExport]
		public int length
		{
			get { return _sparr.Length; }
			set 
			{
				_sparr.Length = value; 
			}			
		}
		#endregion

		#region Methods
		/// <summary>
		/// With no arguments this returns the same array rather than a copy. Otherwise the elements
		/// are copied into a new array through push, and each argument is then pushed as one
		/// element, so an array argument is added whole, not spread.
		/// </summary>
		[ScriptExport]
		public ScriptArray concat(params Object [] val)
		{
			if (val.Length == 0)
				return this;

			ScriptArray sa = new ScriptArray();

			for(int i = 0; i < _sparr.Count; i++)
				sa.push(_sparr[i]);

			for(int i = 0; i < val.Length; i++)
				sa.push(val[i]);
				
			return sa;
		}

		/// <summary>
		/// Delegates to join(",") when there are elements.
		/// </summary>
		[ScriptExport]
		public String join()
		{
			if (_sparr.Count == 0)
				return "";

			return join(",");
		}

		/// <summary>
		/// A null separator falls back to a comma; any other argument is cast directly to String.
		/// </summary>
		[ScriptExport]
		public String join(Object sep)
		{
			if (_sparr.Count == 0)
				return "";

			if (sep == null)
				sep = ",";

			String separator = (String)sep;

			return ArrayString(separator);		
		}

		/// <summary>
		/// Reads the last slot, then drops it by lowering Length by one; an empty array yields
		/// VirtualMachine.UndefinedValue.
		/// </summary>
		[ScriptExport]
		public Object pop()
		{
			if (_sparr.Count == 0)
				return VirtualMachine.UndefinedValue;

			Object o = _sparr[_sparr.Length - 1];
			_sparr.Length = _sparr.Length - 1;
			return o;
		}

		/// <summary>
		/// Appends each argument as a new wrapper at index Length and returns the old Length plus
		/// the number of arguments, so pushing two values onto a length-3 array returns 5.
		/// </summary>
		[ScriptExport]
		public int push(params Object [] val)
		{
			if (val.Length == 0)
				return _sparr.Length;

			int n = _sparr.Length;

			for(int i = 0; i < val.Length; i++)
				AddElement(_sparr, val[i]);

			return n + val.Length;
		}

		/// <summary>
		/// Reverses in place and returns this same array.
		/// </summary>
		[ScriptExport]
		public ScriptArray reverse()
		{
			_sparr.Reverse();
			return this;
		}

		/// <summary>
		/// Takes the first element and removes it through splice(0, 1); an empty array returns
		/// null.
		/// </summary>
		[ScriptExport]
		public Object shift()
		{			
			if (_sparr.Count == 0)
				return null;
			
			Object o = _sparr[0];
			splice(0, 1);
			
			return o;
		}

		/// <summary>
		/// One argument copies from start to the end; two copy from start up to but not including
		/// end. A negative start or end counts back from Count, so slice(-2) on five elements
		/// copies indexes 3 and 4. With no arguments, or more than two, start and end stay 0 and
		/// the result is empty.
		/// </summary>
		[ScriptExport]
		public ScriptArray slice(params Object[] val)
		{
			ScriptArray sa = new ScriptArray();
			int start = 0, end = 0;

			if (val.Length == 1)
			{				
				start = ScriptConvert.toInt(val[0]);
				end = _sparr.Count;				

				if (start < 0)
					start = _sparr.Count + start;
			}
			if (val.Length == 2)
			{
				start = ScriptConvert.toInt(val[0]);
				end = ScriptConvert.toInt(val[1]);

				if (start < 0)
					start = _sparr.Count + start;
				if (end < 0)
					end = _sparr.Count + end;
			}

			for (int i = start; i < end; i++)
				sa.push(_sparr[i]);
								
			return sa;
		}

		/// <summary>
		/// The first argument is the start index and the second is a count of elements to remove,
		/// not an end index; any further arguments are inserted at start. The removed elements are
		/// returned in a new array.
		/// </summary>
		[ScriptExport]
		public ScriptArray splice(params Object [] val)
		{
			ScriptArray sa = new ScriptArray();
			// After a second argument is read, end holds the delete count.
			int start = 0, end = _sparr.Length;
			ArrayList new_elements = new ArrayList();

			//
			// If no arguments are passed, an empty array is retured
			//
			
			if (val.Length == 0)
				return sa;

			if (val.Length == 1)
			{
				start = ScriptConvert.toInt(val[0]);

				// Removing from a SparseArray leaves a gap, so the tail is read and then cut off
				// through Length.
				for(int i = start; i < _sparr.Count; i++)
					sa.push(_sparr[i]);
				_sparr.Length = start;

				return sa;
			}

			if (val.Length > 1)
			{
				start = ScriptConvert.toInt(val[0]);
				end = ScriptConvert.toInt(val[1]);

				// A count larger than the elements after start is clamped to them.
				if (end > _sparr.Count - start)
					end = _sparr.Count - start;
			}

			if (val.Length > 2)
			{
				// Each inserted value is wrapped by AddElement before it enters the list.
				for (int i = 2; i < val.Length; i++)
					AddElement(new_elements, val[i]);			
			}

			// The deleted elements are returned and the rest after them is kept; the array is cut
			// at start and the new elements and that rest are added back in order.
			ArrayList rest = new ArrayList();
			// Example: on a, b, c, d, splice(1, 2, x) returns b, c, cuts the array to a, and then
			// adds x and d, giving a, x, d.
			for (int i = start; i < _sparr.Count; i++)
			{
				if (i < start + end)
					sa.push(_sparr[i]);
				else
					rest.Add(_sparr[i]);
			}
			_sparr.Length = start;
			new_elements.AddRange(rest);
			foreach (Object o in new_elements)
				_sparr.Add(o);

			return sa;
			
		}

		/// <summary>
		/// Sorts in place with the SparseArray's default ordering and returns this array.
		/// </summary>
		[ScriptExport]
		public ScriptArray sort()
		{
		    _sparr.Sort();
			return this;
		}

		/// <summary>
		/// A ScriptObject comparator is called through SortCompare; any other argument raises
		/// InvalidSortArgument.
		/// </summary>
		[ScriptExport]
		public ScriptArray sort(Object comparator)
		{
			if (comparator is ScriptObject)
				_sparr.Sort(new SortCompare(comparator as ScriptObject));
			else
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.InvalidSortArgument);

		    return this;
		}

		/// <summary>
		/// Returns the old Count plus the number of values, so adding 2 values to 3 elements
		/// returns 5; with no values it returns Count unchanged.
		/// </summary>
		[ScriptExport]
		public int unshift(params Object [] val)
		{
			if (val.Length == 0)
				return _sparr.Count;

			int n = _sparr.Count;

			// Added in front through splice, which moves the elements after them up.
			Object[] args = new Object[val.Length + 2];
			// Start 0 and delete count 0 make splice insert the values before index 0 and remove
			// nothing.
			args[0] = args[1] = 0;
			val.CopyTo(args, 2);
			splice(args);

			return n + val.Length;
		}
		#endregion
		#endregion
		#region Internal Overridden Methods
		/// <summary>
		/// Creates the property with VirtualMachine.UndefinedValue as its value.
		/// </summary>
		public override ScriptObject createProperty(String name)
		{
			return createProperty(name, VirtualMachine.UndefinedValue);
		}

		/// <summary>
		/// An empty name returns null. A name that PositiveInteger accepts and that is below
		/// Int32.MaxValue becomes an element at that index, but only if the array is Writable,
		/// otherwise TypeError; any other name becomes an ordinary property in the base.
		/// </summary>
		public override ScriptObject createProperty(String name, Object value)
		{	
			if (name.Length == 0)
				return null;

			Int32 index;
			if (PositiveInteger(name, out index) && index < Int32.MaxValue)
			{
				if ((flags & Flags.Writable) == 0)
					throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);

				// The value is wrapped first, and the wrapper just stored is read back and
				// returned.
				AddElement(_sparr, value, index);

				ScriptObject so = _sparr[index] as ScriptObject;

				return so;
			}
			else
				return base.createProperty(name, value);
		} 

		/// <summary>
		/// A numeric name that hits an existing slot returns that slot as a ScriptObject; every
		/// other name goes to the base lookup.
		/// </summary>
		public override ScriptObject getProperty(String name)
		{
			Int32 index;
			if (PositiveInteger(name, out index) && _sparr.ContainsIndex(index))
				return _sparr[index] as ScriptObject;

			return base.getProperty(name);
		}

		internal override ScriptObject getProperty(Int32 index)
		{
			if (_sparr.ContainsIndex(index))
				return _sparr[index] as ScriptObject;

			return base.getProperty(index);
		}

		/// <summary>
		/// If a numeric slot exists but does not hold a ScriptObject, the lookup still falls back
		/// to the base by name.
		/// </summary>
		internal override ScriptObject getProperty(String name, Binder binder)
		{
			if (name.Length == 0)
				return null;

			Int32 index;
			
			if (PositiveInteger(name, out index) && _sparr.ContainsIndex(index))
			{
				ScriptObject prop = _sparr[index] as ScriptObject;

				if (prop != null)
					return prop;

				return base.getProperty(name, binder);
			}

			return base.getProperty(name, binder);
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Stores each argument at its own position 0, 1, 2 and so on through the indexed
		/// AddElement; construct uses it when given two or more arguments.
		/// </summary>
		[ScriptExport]
		public ScriptArray init(params Object [] val)
		{
			for(int i = 0; i < val.Length; i++)
				AddElement(_sparr, val[i], i);

			return this;
		}

		/// <summary>
		/// This list overload is used by splice to collect the wrapped new elements before they are
		/// added to the array.
		/// </summary>
		private static ScriptObject AddElement(ArrayList array, Object element)
		{
			ScriptObject so = new ScriptObject(element, Flags.Writable | Flags.Indirect);
			array.Add(so);
			return so;
		}

		private static void AddElement(SparseArray array, Object element)
		{
			ScriptObject so = new ScriptObject(element, Flags.Writable | Flags.Indirect);
			array.Insert(array.Length, so);
		}
		
		/// <summary>
		/// Inserts at an explicit index; used by createProperty and init.
		/// </summary>
		private static void AddElement(SparseArray array, Object element, Int32 index)
		{
			ScriptObject so = new ScriptObject(element, Flags.Writable | Flags.Indirect);	
			array.Insert(index, so);
		}

		/// <summary>
		/// No arguments give an empty array, and two or more give an array of the arguments in
		/// order. A single argument is used as a length only when it is not a ScriptObject, or is
		/// one flagged Temporary, and its text passes PositiveInteger; otherwise it becomes the one
		/// element.
		/// </summary>
		public override object construct(object[] arg)
		{
			if (arg.Length == 0)
				return new ScriptArray(0);

			if (arg.Length == 1)
			{
				Int32 length = 0;
				Boolean number = false;

				if (arg[0] is ScriptObject)
					number = ((arg[0] as ScriptObject).flags & Flags.Temporary) == 0;

				if (!number)
					if (PositiveInteger(ScriptConvert.toString(arg[0]), out length))
						return new ScriptArray(length);

				ScriptArray sa = new ScriptArray();   
				sa.push(arg[0]);      
				return sa;
			}

			ScriptArray one = new ScriptArray();
			one.init(arg);

			return one;
		}
		#endregion
		#region internal Overriden Methods
		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.Array);			
		}
		#endregion
	}

	/// <summary>
	/// Adapts a script comparator to IComparer: both items are cast to ScriptObject, their values
	/// are passed to the function, and its result is converted to an int and reduced to -1, 0 or 1,
	/// so a result of 7 becomes 1.
	/// </summary>
	internal class SortCompare : IComparer
	{
		private ScriptObject targetComparator;

		public SortCompare(ScriptObject targetComparator)
		{
			this.targetComparator = targetComparator;
		}

		public Int32 Compare(Object x, Object y)
		{
			ScriptObject x_Elements = (ScriptObject) x;
			ScriptObject y_Elements = (ScriptObject) y;
					
			Int32 compare_ret = ScriptConvert.toInt(targetComparator.call(new object[] { x_Elements.getValue(), y_Elements.getValue() }));

			if (compare_ret < 0)
				return -1;

			if (compare_ret > 0)
				return 1;

			return 0;
		}
	}
}
