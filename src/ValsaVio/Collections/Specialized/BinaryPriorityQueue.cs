/*
 * Keeps objects in a binary min-heap stored in an array list, so index 0 holds the item the
 * comparer ranks lowest. A node at index i has children at 2i+1 and 2i+2 and its parent at
 * (i-1)/2. Insert sifts a new item up, Remove takes the root and sifts the last item down, and
 * Update restores order after one item changes. All ordering goes through _OnCompare, which
 * subclasses may override.
 */
using System;
using System.Collections;

namespace ValsaVio.Collections.Specialized
{
	/// <remarks>
	/// A BinaryHeap used as a priority queue.
	/// BinaryHeaps are fast at dequeue operations
	/// whilst NOT being good at looking up an item by a key.
	/// This class is backed by an array list.
	/// </remarks>
	public class BinaryPriorityQueue :  IQueue, ICloneable
	{
		/// <summary>
		/// Decides priority; an item that compares lower sits nearer the root.
		/// </summary>
		protected IComparer _Comparer;

		public BinaryPriorityQueue() : this(System.Collections.Comparer.Default)
		{
		}
		
		protected ArrayList _InnerList = new ArrayList();

		public BinaryPriorityQueue(IComparer c)
		{
			_Comparer = c;
		}

		public BinaryPriorityQueue(int C) : this(System.Collections.Comparer.Default, C)
		{
		}

		public BinaryPriorityQueue(IComparer c, int Capacity)
		{
			_Comparer = c;
			_InnerList.Capacity = Capacity;
		}

		/// <summary>
		/// With Copy false the new queue shares the given list, so changes show in both.
		/// </summary>
		protected BinaryPriorityQueue(ArrayList Core, IComparer Comp, bool Copy)
		{
			if (Copy)
				_InnerList = Core.Clone() as ArrayList;
			else 
				_InnerList = Core;
			_Comparer = Comp;
		}

		/// <summary>
		/// Returns the index where the item came to rest. Example with the default comparer:
		/// inserting 1 into [2, 5, 3] adds it at 3, swaps with 5 at index 1, then with 2 at index
		/// 0, giving [1, 2, 3, 5] and returning 0.
		/// </summary>
		public int Insert( object O )
		{
			int i = _InnerList.Count;
			_InnerList.Add(O);

			while (true)
			{
				if ( i == 0)
				{
				    break;
				}
				
				int p = ( i - 1 )/2;
				if ( _OnCompare(i, p) < 0)
				{
					_SwitchElements(i, p);
					i = p;
				}
				else
				{
					break;
				}
			}
			return i;
		}

		/// <summary>
		/// Precondition: Count &gt; 0, since an empty list makes the index read throw. Moving the
		/// last item into the root before TrickleDown keeps the heap shape while the list shrinks
		/// by one.
		/// </summary>
		public object Remove()
		{
			
			object ret = _InnerList[0];
			_InnerList[0] = _InnerList[_InnerList.Count - 1];
			_InnerList.RemoveAt(_InnerList.Count - 1);

			TrickleDown(0);

			return ret;
		}
		/// <summary>
		/// Matches by reference, not Equals, and removes only the first match; no match leaves the
		/// queue unchanged. Any other slot is filled by swapping in the last item and re-sorting it
		/// at i, skipped when i was the last slot.
		/// </summary>
		public void Remove(object o)
		{
			for (int i = 0; i < _InnerList.Count; ++i)
			{
				if (_InnerList[i] == o)
				{
				    if( 0 == i)
					{
				        Remove();
				    }
					else
					{
						_SwitchElements(i, _InnerList.Count - 1);
						_InnerList.RemoveAt(_InnerList.Count - 1);
						if (i < _InnerList.Count)
							Update(i);
					}
					break;
				}
			}
		}

		/// <summary>
		/// parent moves to the smaller child while min keeps the old slot; they are swapped until
		/// neither child is smaller. Example: [9, 2, 4] swaps 9 with 2, giving [2, 9, 4], then
		/// stops because index 1 has no children.
		/// </summary>
		private void TrickleDown( int parent)
		{
			int min, left, right;
			
			while (true)
			{
				min = parent;
				left = 2*parent + 1;
				right = 2*parent + 2;

				if (_InnerList.Count > left && _OnCompare(parent, left) > 0)
					parent = left;

				if (_InnerList.Count > right && _OnCompare(parent, right) > 0)
					parent = right;

				if (parent == min)
					return;

				_SwitchElements(parent, min);
			}
		}
		/// <summary>
		/// Sifts up first; an item that moved up cannot also need to move down, so only an item
		/// that stayed put is sifted down. Example: in [1, 4, 5, 6], setting index 1 to 0 moves it
		/// to the root and returns.
		/// </summary>
		public void Update(int i /* That is the Index */)
		{
			// We need to run a trickle continuously from where we are until 
			// we hit the final leaf...
			int pt;
			// First Move Up
			int tempIndex = i; 
			while (true)
			{
				
				if (tempIndex == 0)
				{
					break;
				}

				pt = (tempIndex - 1)/2;
				if ( _OnCompare(tempIndex, pt) < 0)
				{
					_SwitchElements(tempIndex, pt);
					tempIndex = pt;
				}
				else
				{
					break;
				}
			}
			// Check to see if we have moved from our orignal position. 
			if(tempIndex < i)
				return;
			
			// Now move down
			int min, left, right;
			while (true)
			{
				min = tempIndex;
				left = 2*tempIndex + 1;
				right = 2*tempIndex + 2;
				
				if (_InnerList.Count > left && _OnCompare(tempIndex, left) > 0)
					tempIndex = left;
				
				if (_InnerList.Count > right && _OnCompare(tempIndex, right) > 0)
					tempIndex = right;
				
				if (tempIndex == min)
					return;
				_SwitchElements(tempIndex, min);
			}
		}
		
		/// <summary>
		/// Null on an empty queue, so a stored null cannot be told apart from emptiness.
		/// </summary>
		public object Peek()
		{
			if (_InnerList.Count > 0)
				return _InnerList[0];
			else
				return null;
		}

		public bool Contains(object value)
		{
			return _InnerList.Contains(value);
		}

		public void Clear()
		{
			_InnerList.Clear();
		}

		public int Count
		{
			get { return _InnerList.Count; }
		}

		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return _InnerList.GetEnumerator();
		}

		public void CopyTo(Array array, int index)
		{
			_InnerList.CopyTo(array, index);
		}

		/// <summary>
		/// Copies the list, not the items, so both queues share the same objects.
		/// </summary>
		public object Clone()
		{
			return new BinaryPriorityQueue(_InnerList, _Comparer, true);
		}

		public bool IsSynchronized
		{
			get { return _InnerList.IsSynchronized; }
		}

		public int IndexOf(object value)
		{
			return _InnerList.IndexOf(value);
		}

		public object SyncRoot
		{
			// Locks on the queue object itself, not on the inner list.
			get { return this; }
		}

		// IList Stuff, inplemented incase this is ever implemented in
		// a disconnected interface.  Don't want any memory problems. 
		bool IList.IsReadOnly
		{
			get { return false; }
		}

		object IList.this[int index]
		{
			get { return _InnerList[index]; }
			set 
			{
				// Replacing an item by index and then calling Update keeps the heap order.
				_InnerList[index] = value; 
				Update(index);
			}
		}

		int IList.Add(object o)
		{	
			// Returns the heap index from Insert, not the end of the list.
			return Insert(o);
		}

		void IList.RemoveAt(int index)
		{
			// Index-based inserts and removals through the IList view throw; Remove(object) is the
			// public way to take out a given item.
			throw new NotSupportedException();
		}

		void IList.Insert(int index, object value)
		{
			throw new NotSupportedException();
		}

		void IList.Remove(object value)
		{
			throw new NotSupportedException();
		}

		bool IList.IsFixedSize
		{
			get { return false; }
		}

		public static BinaryPriorityQueue Syncronized(BinaryPriorityQueue P)
		{
			// The new queue wraps P's own list, so both see the same items, and
			// ArrayList.Synchronized locks each list call.
			return new BinaryPriorityQueue(ArrayList.Synchronized(P._InnerList), P._Comparer, false);
		}

		public static BinaryPriorityQueue ReadOnly(BinaryPriorityQueue P)
		{
			return new BinaryPriorityQueue();
		}

		protected void _SwitchElements(int i, int j)
		{
			object h = _InnerList[i];
			_InnerList[i] = _InnerList[j];
			_InnerList[j] = h;
		}

		/// <summary>
		/// Virtual so a subclass can order items by something other than _Comparer.
		/// </summary>
		protected virtual int _OnCompare(int i, int j)
		{
			return _Comparer.Compare(_InnerList[i], _InnerList[j]);
		}
		
	}

	/// <summary>
	/// Wraps any object for queuing; two QueueItems compare by their Item values.
	/// </summary>
	public class QueueItem : IComparable
	{
		public object Item;
		public QueueItem(object item)
		{
			Item = item;
		}

		public int CompareTo(object obj)
		{
			return _CompareTo(obj);
		}

		protected virtual int _CompareTo(object o)
		{
			QueueItem q = o as QueueItem;
			// Comparing with anything but a QueueItem fails through REQUIRE, which throws.
			ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(q != null, 
				"Cannot compare QueueItem to non QueueItem, Queue contains mixed values");
			IComparable ic1 = Item as IComparable;
			IComparable ic2 = q.Item as IComparable;
			// If either Item is not IComparable the pair counts as equal.
			if(ic1 == null || ic2 == null)
			{
				return 0;
			}
			else
			{
				return ic1.CompareTo(ic2);				

			}
		}
	}
}
