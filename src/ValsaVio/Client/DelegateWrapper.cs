/*
 * Wraps one event handler per object and links wrappers into a singly linked chain through _next.
 * Combine appends to a chain while skipping equal wrappers, Remove unlinks one, and Invoke calls
 * each Target in turn before passing on to _next. Create picks the wrapper subclass from the
 * delegate's runtime type name. AsyncInvoke puts a QueuedEvent on the wrapper's own queue, and
 * _InvokeQueuedEvent later runs that event and deletes its entry.
 */
namespace ValsaVio.Client
{
	using System;
	using ValsaVio.Diagnostics;

	/// <summary>
	/// Summary description for DelegateWrapper.
	/// </summary>
	public abstract class DelegateWrapper : ICloneable
	{
		/// <summary>
		/// Key and the wrapped handler together decide equality, so two wrappers of the same handler type
		/// match only when they wrap equal handlers.
		/// </summary>
		public string Key;
		/// <summary>
		/// Taken from the static counter, so each wrapper gets a distinct number. It is the
		/// identity of a JScript wrapper and feeds the base hash code.
		/// </summary>
		public int Id;
		/// <summary>
		/// Set by each subclass constructor: the UI queue for client and JScript handlers, and the
		/// system queue for storage node and provider handlers.
		/// </summary>
		protected ZZQueue _AsyncEventQueue;
		/// <summary>
		/// Next wrapper in the chain, or null at the end. Invoke, InvokeAsPolicy and
		/// InvokeAsTrigger recurse through it.
		/// </summary>
		protected DelegateWrapper _next;
		public abstract void Invoke (IStorageProvider sender, StorageNodeEventArgs e);
		/// <summary>
		/// In each subclass below, the handler's own outcome is not consulted; the chain returns
		/// true once its last wrapper has run.
		/// </summary>
		public abstract bool InvokeAsPolicy (IStorageProvider sender, StorageNodeEventArgs e);
		public abstract void InvokeAsTrigger();
		public abstract object Clone();
		/// <summary>
		/// Decides which of EventDispatcher's two dictionaries holds the wrapper. Clone copies it.
		/// </summary>
		public bool IsInheritable = false;

		private static int _idSeed = 0;

		/// <summary>
		/// Every subclass passes its delegate's type name as the key.
		/// </summary>
		protected DelegateWrapper(string key)
		{
			Key = key;
			Id = _idSeed++;
		}

		/// <summary>
		/// Queues the event under its metadata key; the queued Invoke runs the whole chain from this
		/// wrapper. Events raised while an entry of that key waits are combined into it.
		/// </summary>
		public void AsyncInvoke(StorageProviderReference sender, StorageNodeEventArgs e)
		{
			// The metadata key is the event key text in lower case without a trailing "key". For
			// example, an event key that reads "ValueChangedKey" queues under "valuechanged".
			string mdkey = EventDispatcher._GetMetadataKeyFromEventKey(e.EventKey);
			QueuedEvent qe = new QueuedEvent(this, sender, e);

			_AsyncEventQueue.EnqueueItem(mdkey, new StorageNodeEventHandler(_InvokeQueuedEvent), qe);
		}

		/// <summary>
		/// Returns the head of the combined chain. For example, if a is W1-&gt;W2 and b is W3, the
		/// result is W1-&gt;W2-&gt;W3 with W1 as the head. If b equals W2, a is returned unchanged.
		/// b is linked in together with its own tail.
		/// </summary>
		public static DelegateWrapper  Combine(DelegateWrapper a, DelegateWrapper b)
		{
			CONSTRAINT.REQUIRE(b != null, "Invalid, b cannot be null.");

			// enforce semantics without collision -- b cannot be found in a...
			DelegateWrapper listb = b._next;
			// Only b's tail is walked, and it is checked only against a's head, so a chain can't
			// be appended in a way that points back to that head.
			while (listb != null)
			{
				CONSTRAINT.REQUIRE(!listb.Equals(a), "DelegateWrapper attempting to append a list to itself");
				listb = listb._next;
			}

			// With no existing chain, b alone becomes the chain.
			if (a == null)
				return b;
			
			DelegateWrapper seek = a;

			// An equal head keeps its place, and only its IsInheritable flag can change from false
			// to true.
			if (b.Equals(seek))
			{
				// if a == b but is a different inheritability, allow the switch 
				if (b.IsInheritable)
					a.IsInheritable = true;

				return a;
			}

			// seek for equality
			while (seek._next != null)
			{
				// An equal wrapper found further down also leaves the chain as it was, but its
				// IsInheritable flag is not updated.
				if (b.Equals(seek._next))
					return a;
				seek = seek._next;
			}

			// append b to end of a
			seek._next = b; 
			// A wrapper must never link to itself, because Invoke would then recurse without end.
			CONSTRAINT.ENSURE(!seek.Equals(seek._next), "DelegateWrapper _next points to self");
			return a;
		}

		/// <summary>
		/// Unlinks the first wrapper equal to target and returns the new head. For example,
		/// removing W2 from W1-&gt;W2-&gt;W3 leaves W1-&gt;W3 and returns W1. A target that isn't
		/// found leaves the chain unchanged.
		/// </summary>
		public static DelegateWrapper  Remove(DelegateWrapper list, DelegateWrapper target)
		{
			CONSTRAINT.REQUIRE(target != null, "Delegate target must not be null.");

			if (list == null)
				return null;

			DelegateWrapper r = list;
			DelegateWrapper current = list;

			// Removing the head returns its successor; the removed head's _next is left as it was.
			if (list.Equals(target))
				return list._next;

			while (current != null)
			{
				if (current._next != null && current._next.Equals(target))
				{
					// target was found; remove it and return list...
					current._next = current._next._next;
					CONSTRAINT.ENSURE(!current.Equals(current._next), "DelegateWrapper _next points to self");
					break;
				}
				current = current._next;
			}

			return r;
		}

		/// <summary>
		/// Works from the runtime type name of the delegate, so a null method throws at GetType.
		/// Any other delegate type goes to CONSTRAINT.FAIL and then returns null.
		/// </summary>
		public static DelegateWrapper Create(object method)
		{
			switch (method.GetType().Name)
			{
				case "ClientEventHandler":
				{
				
					return new EventDelegateWrapper (method as ClientEventHandler);
				}

				case "JScriptEventHandler":
				{
					return new JScriptEventDelegateWrapper (method as JScriptEventHandler);
				}

				case "StorageNodeEventHandler":
				{
					return new StorageNodeEventHandlerWrapper (method as StorageNodeEventHandler);
				}

				case "StorageProviderEventHandler":
				{
					return new StorageProviderEventHandlerWrapper (method as StorageProviderEventHandler);
				}

				default:
				{
					CONSTRAINT.FAIL("Invalid Delegate type passed to DelegateWrapper.Create.");
					break;
				}
			}
			return null;
		}

		/// <summary>
		/// Two wrappers are equal when both their Key and their _Identity are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
 
			if (! (obj is DelegateWrapper))
				return false;

			DelegateWrapper other = obj as DelegateWrapper;
 			if (! Key.Equals(other.Key))
				return false;
			if (!object.Equals(_Identity(), other._Identity()))
				return false;

			return true;
		}
 
		/// <summary>
		/// Subclasses that take identity from Target override this with the Target hash. A JScript
		/// wrapper keeps this Id-based hash, which matches its Id identity.
		/// </summary>
		public override int GetHashCode()
		{
			return Id ^ Key.GetHashCode();
		}

		/// <summary>
		/// For the three Target-based wrappers, two instances wrapping equal handlers are equal. A
		/// JScript wrapper falls through to its Id, so it equals only itself.
		/// </summary>
		private object _Identity()
		{
			if (this is EventDelegateWrapper)
				return ((EventDelegateWrapper)this).Target;
			if (this is StorageNodeEventHandlerWrapper)
				return ((StorageNodeEventHandlerWrapper)this).Target;
			if (this is StorageProviderEventHandlerWrapper)
				return ((StorageProviderEventHandlerWrapper)this).Target;
			return Id;
		}

		/// <summary>
		/// This is the queue callback registered by AsyncInvoke.
		/// </summary>
		protected static void _InvokeQueuedEvent(IStorageProvider qEntry)
		{
			CONSTRAINT.REQUIRE(qEntry != null, "Null qEntry in Async event queue.");
			CONSTRAINT.REQUIRE(qEntry.HasChildren, "Empty qEntry in Async event queue.");

			QueuedEvent qevent = qEntry.Value as QueuedEvent;

			if (qevent != null)
				qevent.Invoke();
			else if (qEntry.Value != null)
			{
				string error = qEntry.Value.GetType().ToString();

				ValsaVio.Diagnostics.LOG.INFO("POTENTIAL BUG: Ignoring Queue Entry with a Value which is not of type QueuedEvent.  Type: "+error);
			}
			else
			{
				ValsaVio.Diagnostics.LOG.INFO("POTENTIAL BUG: Ignoring Queue Entry with a null Value");
			}

			// The entry is deleted even when its value was ignored, so it does not stay in the
			// queue.
			qEntry.Delete();
		}
	}

	public class EventDelegateWrapper : DelegateWrapper
	{
		public ClientEventHandler Target;
		/// <summary>
		/// When true, an exception from Target is logged together with the sender's address, and
		/// the rest of the chain still runs. When false, the exception stops the chain and
		/// propagates to the caller.
		/// </summary>
		private bool _catchExceptions = false;

		public EventDelegateWrapper (ClientEventHandler handler)
			: base(handler.GetType().Name)
		{
			Target = handler;
			_AsyncEventQueue = ThreadManager.UIProcessQueue;
		}
		public EventDelegateWrapper (ClientEventHandler handler, bool catchExceptions)
			: base(handler.GetType().Name)
		{
			Target = handler;
			_AsyncEventQueue = ThreadManager.UIProcessQueue;
			_catchExceptions = catchExceptions;
		}
		
		public override void Invoke (IStorageProvider sender, StorageNodeEventArgs e)
		{
			if (_catchExceptions) {
				try {
					// The cast throws InvalidCastException if e isn't a ClientEventArgs.
					Target((ClientEventArgs)e);
				}
				catch (Exception ex) {
					LogStorageNodeException (ex, sender);
				}
			}
			else {
				Target((ClientEventArgs)e);
			}
			if (_next != null)
				_next.Invoke(sender, e);
		}
		public override bool InvokeAsPolicy (IStorageProvider sender, StorageNodeEventArgs e)
		{
			if (_catchExceptions) {
				try {
					Target((ClientEventArgs)e);
				}
				catch (Exception ex) {
					LogStorageNodeException (ex, sender);
				}
			}
			else {
				Target((ClientEventArgs)e);
			}

			if (_next != null)
				return _next.InvokeAsPolicy(sender, e);
			return true;
		}
		/// <summary>
		/// Neither Target nor _next is called here.
		/// </summary>
		public override void InvokeAsTrigger() 
		{
			CONSTRAINT.TODO("DelegateWrapper.InvokeAsTrigger() not implemented");
		}
 
		/// <summary>
		/// Hashes on Target, which matches Equals comparing Target.
		/// </summary>
		public override int GetHashCode()
		{
			return Target.GetHashCode() ^ Key.GetHashCode();
		}
 
		/// <summary>
		/// The clone gets a new Id and no _next, so it is a single wrapper. It still equals its
		/// source because both share the same Target.
		/// </summary>
		public override object Clone()
		{
			EventDelegateWrapper mdw = new EventDelegateWrapper(Target, _catchExceptions);
			if (IsInheritable)
				mdw.IsInheritable = true;
			return mdw;
		}
		private void LogStorageNodeException (Exception e, IStorageProvider sender) {
			System.Text.StringBuilder message = new System.Text.StringBuilder();
			message.Append("DelegateWrapper threw exception on StorageNode ");
			message.Append(sender.Address);
			message.Append(".  Details: ");
			message.Append(e.ToString());
			ValsaVio.Diagnostics.LOG.INFO(message.ToString());
		}
	}

	/// <summary>
	/// The handler receives only the sender; the event args are passed down the chain but never
	/// reach Target.
	/// </summary>
	public class StorageNodeEventHandlerWrapper : DelegateWrapper
	{
		public StorageNodeEventHandler Target;

		public StorageNodeEventHandlerWrapper (StorageNodeEventHandler target)
			: base (target.GetType().Name)
		{
			Target = target;
			_AsyncEventQueue = ThreadManager.SystemProcessQueue;
		}
		
		public override void Invoke (IStorageProvider sender, StorageNodeEventArgs e)
		{
			Target(sender);
			if (_next != null)
				_next.Invoke(sender, e);
		}
		public override bool InvokeAsPolicy (IStorageProvider sender, StorageNodeEventArgs e)
		{
			Target(sender);

			if (_next != null)
				return _next.InvokeAsPolicy(sender, e);
			return true;
		}
		public override void InvokeAsTrigger() 
		{
			// called when no parameters
			CONSTRAINT.WARN ("Unexpected parameterless method invocation on StorageNodeEventHandler");
			// The handler is called with a null sender.
			Target(null);
			if (_next != null)
				_next.InvokeAsTrigger();
		}
 
		public override int GetHashCode()
		{
			return Target.GetHashCode() ^ Key.GetHashCode();
		}
 
		public override object Clone()
		{
			StorageNodeEventHandlerWrapper mdw = new StorageNodeEventHandlerWrapper(Target);
			if (IsInheritable)
				mdw.IsInheritable = true;

			return mdw;
		}
	}

	/// <summary>
	/// Has the same shape as the storage node wrapper but wraps a StorageProviderEventHandler, and
	/// also ignores the event args.
	/// </summary>
	public class StorageProviderEventHandlerWrapper : DelegateWrapper
	{
		public StorageProviderEventHandler Target;

		public StorageProviderEventHandlerWrapper (StorageProviderEventHandler target)
			: base (target.GetType().Name)
		{
			Target = target;
			_AsyncEventQueue = ThreadManager.SystemProcessQueue;
		}
		
		public override void Invoke (IStorageProvider sender, StorageNodeEventArgs e)
		{
			Target(sender);
			if (_next != null)
				_next.Invoke(sender, e);
		}
		public override bool InvokeAsPolicy (IStorageProvider sender, StorageNodeEventArgs e)
		{
			Target(sender);

			if (_next != null)
				return _next.InvokeAsPolicy(sender, e);
			return true;
		}
		public override void InvokeAsTrigger() 
		{
			// called when no parameters
			CONSTRAINT.WARN ("Unexpected parameterless method invocation on StorageNodeEventHandler");
			Target(null);
			if (_next != null)
				_next.InvokeAsTrigger();
		}
 
		public override int GetHashCode()
		{
			return Target.GetHashCode() ^ Key.GetHashCode();
		}
 
		public override object Clone()
		{
			StorageProviderEventHandlerWrapper mdw = new StorageProviderEventHandlerWrapper(Target);
			if (IsInheritable)
				mdw.IsInheritable = true;

			return mdw;
		}
	}

	///<summary>
	/// Wrapper class for javascript delegates.
	/// Note: JScript.net ClientEventHandler does not sue a common interface with c#
	/// ClientEventHandler.
	///</summary>
	public class JScriptEventDelegateWrapper : DelegateWrapper
	{
		/// <summary>
		/// The handler receives both the sender and the event args.
		/// </summary>
		public JScriptEventHandler Target;
		public JScriptEventDelegateWrapper(JScriptEventHandler handler) 
			: base(handler.GetType().Name)
		{
			Target = handler;
			_AsyncEventQueue = ThreadManager.UIProcessQueue;
		}
		
		public override void Invoke(IStorageProvider sender, StorageNodeEventArgs e)
		{
			Target(sender, e);
			if (_next != null)
				_next.Invoke(sender, e);
		}
		public override bool InvokeAsPolicy(IStorageProvider sender, StorageNodeEventArgs e)
		{
			Target(sender, e);

			if (_next != null)
				return _next.InvokeAsPolicy(sender, e);

			return true;
		}
		public override void InvokeAsTrigger() 
		{
			// called when no parameters
			Target(null, null);
			if (_next != null)
				_next.InvokeAsTrigger();
		}
 
		/// <summary>
		/// The clone gets a new Id, and that Id is its identity, so unlike the other wrappers it
		/// does not equal its source.
		/// </summary>
		public override object Clone() {
			JScriptEventDelegateWrapper mdw = new JScriptEventDelegateWrapper(Target);
			if (IsInheritable)
				mdw.IsInheritable = true;
			return mdw;
		}
	}
}
