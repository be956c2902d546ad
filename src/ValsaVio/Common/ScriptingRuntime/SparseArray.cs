using System;
using System.Collections;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// Script array keyed by element index rather than position: elements holds only the slots that
	/// were set, and Length can exceed Count. The class is its own enumerator, so two loops over
	/// one instance share a single cursor.
	/// </summary>
	public class SparseArray: IList, IEnumerator
	{

	#region Internal Element Class
		/// <summary>
		/// Wraps one stored value with its script index; Indirect and Writable are set so the value
		/// can be replaced in place through target.
		/// </summary>
		internal class Element : ScriptObject
		{
			public int index;
			//target is the value that this element represents

			public Element(int index, object target) : base(target)
			{
				flags |= Flags.Writable | Flags.Indirect;
				this.index = index;
			}
		}
	#endregion

	#region Private helper methods

		private enum SearchTarget
		{
			Index,
			Value
		}

		//the SparseArray stores Elements in an ArrayList
		ArrayList elements;

		//_length is how long the array is supposed to be to fulfill the [[Length]] property
		int _length;

		int Cursor = -1;
		//****Constructors for SparseArray****

		// Create an empty array with length 1
		public SparseArray()
		{
			elements = new ArrayList();
			_length = 1;
		}

		public SparseArray(int len)
		{
			// Capacity is capped at 20 because len is only a hint; e.g. len 1000 still starts with
			// room for 20.
			if (len < 20)
				elements = new ArrayList(len);
			else
				elements = new ArrayList(20);
			_length = len;
			//this is simply a hint to how many elements will be used
			//just because you create a SparseArray of len=5 doesn't mean there are necessarily
			//5 elements
			
		}

		//****public properties of SparseArray****
		public int Count
		{
			get{ return elements.Count; }
		}

		public int Length
		{
			get{ return _length; }
			// Shrinking drops every element whose index is at or above the new length; e.g. going
			// from 10 to 3 keeps indexes 0 to 2.
			set
			{
				if (value < 0) //can't have a negative length
					throw new ScriptingRuntimeException(ScriptingRuntimeException.Code.InvalidArgument);
				//JScript puts array size in _length so can't check the lengths against each other anymore.
				// Must make _length a different variable altogether.
				if (_length > value)
					RemovePast(value - 1);
				_length = value;
			}
		}

		public bool IsFixedSize
		{
			get { return elements.IsFixedSize; }
		}

		public bool IsReadOnly
		{
			get { return elements.IsReadOnly; }
		}

		public bool IsSynchronized
		{
			get { return elements.IsSynchronized; }
		}

		public object SyncRoot
		{
			get { return this; }
		}
		
		//helper method to search the elements of the array for values
		private int SearchArray(object val, SearchTarget hint)
		{
			int idx = -1;
			for (int i = 0; i < elements.Count; i++)
			{
				if (hint == SearchTarget.Index && ((Element)elements[i]).index == (int)val)
				{
					idx = i;
					break;
				}
				if (hint == SearchTarget.Value && ((Element)elements[i]).target == val)
				{
					idx = i;
					break;
				}
			}
			return idx;
			//returns -1 if the element can't be found
		}

	#region IList and ICollection methods

		// IList methods:

		//Adds value to the SparseArray. 
		//We will just call the Insert method which will determine where to put the element according
		//to the _length of the array;
		public int Add(object value)
		{
			// The new element takes index _length, so after Insert the returned _length - 1 is its
			// index.
			Insert(_length, value);
			return _length - 1;
		}

		//This method is directly called from JSArray ctor.
		//implements the JavaScript Array constructor semantics
		public void AddRange(object[] value)
		{
			// Same empty-array rule as the default constructor: the placeholder length 1 is
			// dropped before appending.
			if (elements.Count == 0 && _length == 1)
				_length = 0;

			foreach (object obj in value)
			{
				elements.Add(new Element(_length, obj));
				_length++;
			}
		}
		
		//this method just clears the entire sparse array :-)
		public void Clear()
		{
			elements.Clear();
		}

		//This method returns whether or not something can be found in the sparse array
		public bool Contains(object value)
		{
			// Matches by reference, as in SearchArray.
			return (SearchArray(value, SearchTarget.Value) == -1) ? false : true;
		}

		public bool ContainsIndex(int index)
		{
			return (SearchArray(index, SearchTarget.Index) == -1) ? false : true;
		}

		public void CopyTo(Array array, int index)
		{
			elements.CopyTo(array, index);
		}

		//does not clear SparseArray
		public void Clone(out SparseArray copy)
		{
			copy = new SparseArray(_length);
			for (int i = 0; i < elements.Count; i++)
				copy.elements.Add(new Element(((Element)elements[i]).index, ((Element)elements[i]).target));
		}

		//edits the dense array if the index is already there
		//adds in order into the sparse array if it's a higher index than the elements
		//inserts in order into the sparse array if the index is lower than the last element
		public void Insert(int index, object val)
		{
			if (index < _length)
			{
				int arrindex = ArrayIndexOf(index);
				//look to see if it exists in the array already
				if (arrindex != -1)
					((Element)elements[arrindex]).target = val; //if so, edit it!
				else //otherwise search through the rest of the array until we find an element higher than it
				{ 
					// prev ends at the last element with a larger index, not the first one, so
					// storage order can end up unsorted; lookups scan linearly and do not depend
					// on order.
					int prev=-1;
					for (int i = 0; i < elements.Count;i++)
						if (((Element)elements[i]).index > index)
							prev = i;

					if (prev != -1)
						elements.Insert(prev, new Element(index, val));
					else
						elements.Add(new Element(index, val));
				}
			}
			else if(index == _length) //Just Adding onto end: i==j length
			{
				if (elements.Count == 0 && _length == 1)
					_length = 0;

				elements.Add(new Element(_length, val));
				_length++;
			}
			else //inserting into a later position: len > j length
			{
				// Writing past the end leaves a gap; e.g. length 3 and index 7 makes length 8 with
				// indexes 3 to 6 absent.
				elements.Add(new Element(index, val));
				_length = index + 1;
			}

			//doesn't matter if we are inserting out of order
		}

		//searches through elements for something that has .target == val
		public int IndexOf(object val)
		{
			return SearchArray(val, SearchTarget.Value);
		}

		//gets the elements index into the arraylist for something that has .index == elementIndex
		public int ArrayIndexOf(int elementIndex)
		{
			return SearchArray(elementIndex, SearchTarget.Index);
		}

		public void Sort()
		{
			elements.Sort();
			// Sorting renumbers indexes to 0..Count-1, which closes any gaps but leaves _length
			// unchanged.
			ResetIndexes();
		}

		public void Sort(IComparer comparer)
		{
			elements.Sort(comparer);
			ResetIndexes();
		}

		private void ResetIndexes()
		{
			for(int i = 0; i < elements.Count; i++)
				((Element)elements[i]).index = i;
		}

		//searches the elements for something with .target == value
		public void Remove(object value)
		{
			int idx = IndexOf(value);
			if (idx != -1)
				elements.RemoveAt(idx);
		}

		//searches the elements for an element that has .index == index
		//removes the element if found
		public void RemoveAt(int index)
		{
			int arrindex = ArrayIndexOf(index);
			if (arrindex != -1)
				elements.RemoveAt(arrindex);
		}

		//removes all elements with index > newLength
		private void RemovePast(int newLength)
		{
			for (int i = elements.Count - 1; i > -1 ; i--)
			{
				int elementIndex = ((Element)elements[i]).index;
				if (elementIndex > newLength)
					elements.RemoveAt(i);
			}
		}



		//reverses the order of the elements in the SparseArray's internal arraylist
		//**does not affect the .index values of the the individual elements in any way**
		public void Reverse()
		{
			elements.Reverse();
		}

		//gets an element that that has .index == index
		//sets an element that has .target == value of element we are trying to set
		public object this[int index]
		{
			get
			{
				int arrindex = ArrayIndexOf(index);
				// An absent index gives arrindex -1 and ArrayList throws
				// ArgumentOutOfRangeException rather than returning null.
				return ((Element)elements[arrindex]).target;
			}
			set
			{
				// Setting goes through Insert, so a high index can grow Length.
				Insert(index, value);
			}
		}
	#endregion

	#region IEnumerable methods
		// IEnumerable methods
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			Reset();
			return (IEnumerator)this;
		}
	#endregion

	#region IEnumerator methods
		// IEnumerator methods
		public void Reset()
		{
			Cursor = -1;
		}

		public bool MoveNext()
		{
			Cursor++;
			// Walks every index up to Length, including gaps, not just stored elements.
			return (Cursor < _length);
		}

		public object Current
		{
			get
			{
				if (Cursor < 0 || Cursor >_length - 1)
					return null;

				// Returns the Element wrapper, not its target; gaps yield null.
				if (ContainsIndex(Cursor))
					return elements[ArrayIndexOf(Cursor)];

				return null;
			}
		}
	#endregion
	#endregion
	}
}
