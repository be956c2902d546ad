namespace ValsaVio.Client
{
	using System.Collections;

	/// <summary>
	/// Thread-safe first-in first-out queue of items staged in memory.
	/// </summary>
	public class GenericQueue
	{
		public interface IGenericQueueItem
		{
		}

		public abstract class GenericQueueItem : IGenericQueueItem
		{
		}

		private readonly Queue _items = new Queue();

		public void EnqueueItem(IGenericQueueItem item)
		{
			lock (_items)
				_items.Enqueue(item);
		}

		/// <summary>
		/// Returns null when the queue is empty.
		/// </summary>
		public IGenericQueueItem dequeueNextItem()
		{
			lock (_items)
				return (_items.Count == 0) ? null : (IGenericQueueItem)_items.Dequeue();
		}
	}
}
