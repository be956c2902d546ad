// Stands in for the missing zoomable-UI library: the least-recently-used map its ImageCache rests on.
using System.Collections.Generic;

namespace GARREREN.LORRILIO.Utilities {
	/// <summary>
	/// Map that forgets its least recently used entries once the summed cost passes MaxCost.
	/// </summary>
	public class LruCache<TKey, TValue> {
		private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
		private readonly Dictionary<TKey, long> costs = new Dictionary<TKey, long>();
		private long maxCost;

		public LruCache(long maxCost) {
			this.maxCost = maxCost;
		}

		public long TotalCost { get; private set; }

		public long MaxCost {
			get { return maxCost; }
			set { maxCost = value; Trim(); }
		}

		public IEnumerable<TKey> Keys {
			get { return new List<TKey>(map.Keys); }
		}

		public bool TryGet(TKey key, out TValue value) {
			LinkedListNode<KeyValuePair<TKey, TValue>> node;
			if (!map.TryGetValue(key, out node)) {
				value = default(TValue);
				return false;
			}
			order.Remove(node);
			order.AddFirst(node);
			value = node.Value.Value;
			return true;
		}

		public void Put(TKey key, TValue value, long cost) {
			Remove(key);
			map[key] = order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
			costs[key] = cost;
			TotalCost += cost;
			Trim();
		}

		public bool Remove(TKey key) {
			LinkedListNode<KeyValuePair<TKey, TValue>> node;
			if (!map.TryGetValue(key, out node)) return false;
			order.Remove(node);
			map.Remove(key);
			TotalCost -= costs[key];
			costs.Remove(key);
			return true;
		}

		// drops from the least recently used end until the cost fits
		private void Trim() {
			while (TotalCost > maxCost && order.Count > 0) {
				Remove(order.Last.Value.Key);
			}
		}
	}
}
