namespace ValsaVio.Client
{
	/// <summary>
	/// A store event waiting in a queue: the handler chain, its sender and arguments. Events held
	/// under one queue entry are chained through _next.
	/// </summary>
	public class QueuedEvent
	{
		private readonly DelegateWrapper _wrapper;
		private readonly StorageProviderReference _sender;
		private readonly StorageNodeEventArgs _args;
		private QueuedEvent _next;

		public QueuedEvent(DelegateWrapper wrapper, StorageProviderReference sender, StorageNodeEventArgs args)
		{
			_wrapper = wrapper;
			_sender = sender;
			_args = args;
		}

		/// <summary>
		/// Appends b to the end of a's chain; a may be null. Returns the head.
		/// </summary>
		public static QueuedEvent Combine(QueuedEvent a, QueuedEvent b)
		{
			if (a == null)
				return b;
			QueuedEvent last = a;
			while (last._next != null)
				last = last._next;
			last._next = b;
			return a;
		}

		/// <summary>
		/// Runs the handlers now, on the calling thread.
		/// </summary>
		public void Invoke()
		{
			_wrapper.Invoke(_sender, _args);
			if (_next != null)
				_next.Invoke();
		}

		/// <summary>
		/// Hands the event to the handlers' own queues.
		/// </summary>
		public void InvokeAsync()
		{
			_wrapper.AsyncInvoke(_sender, _args);
			if (_next != null)
				_next.InvokeAsync();
		}
	}
}
