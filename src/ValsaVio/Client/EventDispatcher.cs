/*
 * Keeps handler chains per event key in two dictionaries: one for ordinary handlers and one for
 * inheritable handlers. ShallowCopy carries only the inheritable dictionary to a new dispatcher.
 * Policy invocation runs the handlers at once and stops on false. Ordinary invocation is deferred,
 * either to each wrapper's own queue or, between BeginExecutionContext and EndExecutionContext, to
 * one shared pending queue that stays disabled until EndExecutionContext. A lazily created static
 * dispatcher holds the first-chance handlers reached through the static methods.
 */
namespace ValsaVio.Client
{
	using System;
	using System.Collections.Specialized;

	public class EventDispatcher
	{
		// execution context queue
		internal static ZZQueue _executionContextQueue;
		private const string _DISPATCHER_PENDING_QUEUE_ = "dispatcher/pending";

		private static EventDispatcher _firstChanceEventHandlers = null;

		/// <summary>
		/// Null until the first inheritable handler is added, which is what HasInheritableEvents
		/// tests.
		/// </summary>
		private HybridDictionary _inheritableEvents;
	
		public static void BeginExecutionContext()
		{
			// Execution contexts can't be nested.
			ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(_executionContextQueue == null, "Cannot Being an execution context w/in an execution context");

			IStorageProvider root = ClientStore.Store.OpenSystemKey(_DISPATCHER_PENDING_QUEUE_);
			Storage._MakeVolatile (root);
			_executionContextQueue = new ZZQueue(root.GetNonVolatileReference(), 
													new StorageNodeEventHandler(_InvokeDelegateFromExecutionContext),
													null);
			// Disabled so that events pile up in the queue until EndExecutionContext.
			_executionContextQueue.Enabled = false;
		}

		public static void EndExecutionContext()
		{
			ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(_executionContextQueue != null, "EndExecutionContext called before BeginExecutionContext.");
			ZZQueue ecq = _executionContextQueue;
			// The field is cleared before processing starts, so events raised while the queue
			// drains go to each wrapper's own queue instead of back into this one.
			_executionContextQueue = null;
			ecq.Enabled = true;
			ecq.DoProcess();
		}

		public static bool HasFirstChanceDelegate(object key)
		{
			if(_firstChanceEventHandlers == null)
				return false;
			return (_firstChanceEventHandlers[key] == null) ? false : true;
		}

		public static void AttachFirstChanceDelegate(StorageNodeEventKey eventKey, DelegateWrapper method)
		{
			if(_firstChanceEventHandlers == null)
				_firstChanceEventHandlers = new EventDispatcher();

			_firstChanceEventHandlers.AddHandler(eventKey,method);
		}

		public static void DetachFirstChanceDelegate(StorageNodeEventKey eventKey, DelegateWrapper method)

		{
			if(_firstChanceEventHandlers == null)
				return;

			_firstChanceEventHandlers.RemoveHandler(eventKey,method);
		}

		public static void InvokeFirstChanceDelegates(IStorageProvider node, StorageNodeEventKey eventKey, object target)
		{
			// When there is no first-chance dispatcher, or no handler for the key, nothing runs;
			// the policy variant below returns true in that case.
			if(!HasFirstChanceDelegate(eventKey))
				return;
			
			_firstChanceEventHandlers.InvokeDelegates(node, eventKey, target);
		}

		public static bool InvokeFirstChancePolicyDelegates(IStorageProvider node, StorageNodeEventKey eventKey, object target)
		{
			if(!HasFirstChanceDelegate(eventKey))
				return true;
			
			return _firstChanceEventHandlers.InvokePolicyDelegates(node, eventKey, target);
		}
		/// <summary>
		/// Container for delegates.
		/// </summary>
		private HybridDictionary _events = new HybridDictionary();
		public bool HasInheritableEvents
		{
			get
			{
				return (_inheritableEvents == null) ? false : true;
			}
		}

		public EventDispatcher()
		{
		}

		/// <summary>
		/// Reading returns the ordinary chain combined with the inheritable one. Assigning appends
		/// through AddHandler rather than replacing the chain.
		/// </summary>
		public virtual DelegateWrapper this[object eventKey]
		{
			get 
			{
				string keystr = eventKey.ToString();
				DelegateWrapper result = _events[keystr] as DelegateWrapper;
				DelegateWrapper inheritedResult = null;
				if (_inheritableEvents != null)
					inheritedResult = _inheritableEvents[keystr] as DelegateWrapper;

				if (inheritedResult == null)
					return result;
				return DelegateWrapper.Combine(result, inheritedResult);
			}
			set
			{
				AddHandler (eventKey, value);
			}
		}

		public virtual void AddHandler (object eventKey, DelegateWrapper handler)
		{
			// Keys are compared by their text, so different key objects with the same ToString
			// share one chain.
			string keystr = eventKey.ToString();
			if (handler.IsInheritable)
			{
				if (_inheritableEvents == null)
					_inheritableEvents = new HybridDictionary();
				_inheritableEvents[keystr] = DelegateWrapper.Combine(_inheritableEvents[keystr] as DelegateWrapper, handler);
			}
			else {
				_events[keystr] = DelegateWrapper.Combine(_events[keystr]  as DelegateWrapper, handler);
			}
		}

		public virtual void RemoveHandler(object eventKey, DelegateWrapper handler)
		{
			string keystr = eventKey.ToString();
			// An inheritable handler with no inheritable dictionary is removed from the ordinary
			// dictionary instead.
			if (handler.IsInheritable && _inheritableEvents != null)
				_inheritableEvents[keystr] = DelegateWrapper.Remove(_inheritableEvents[keystr] as DelegateWrapper, handler);
			else
				_events[keystr] = DelegateWrapper.Remove(_events[keystr] as DelegateWrapper, handler);
		}

		/// <summary>
		/// The ordinary chain runs first. A false result returns at once, so the inheritable chain
		/// is skipped. Each chain gets its own args object.
		/// </summary>
		public virtual bool InvokePolicyDelegates(IStorageProvider node, StorageNodeEventKey eventKey, object target)
		{
			bool result = true;
			string key = eventKey+"";
			DelegateWrapper d = _events[key] as DelegateWrapper;
			if(d != null)
			{
				StorageNodeEventArgs ce = new StorageNodeEventArgs(new StorageNode(node), eventKey, target);
				result = d.InvokeAsPolicy(node, ce);
				if(!result)
					return false;
			}

			if (_inheritableEvents != null)
			{
				DelegateWrapper g = _inheritableEvents[key] as DelegateWrapper;
				if (g != null)
				{
					StorageNodeEventArgs ce = new StorageNodeEventArgs(new StorageNode(node), eventKey, target);
					result = g.InvokeAsPolicy(node, ce);
					if(!result)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Both chains are deferred through _InvokeDelegates rather than run here.
		/// </summary>
		public virtual void InvokeDelegates(IStorageProvider sender, StorageNodeEventKey eventKey, object target)
		{
			string key = eventKey.ToString();
			DelegateWrapper l = _events[key] as DelegateWrapper;
			if (l != null)
				_InvokeDelegates(l, sender, eventKey, target);

			if (_inheritableEvents != null)
			{
				DelegateWrapper l2 = _inheritableEvents[key] as DelegateWrapper;
				if (l2 != null)
					_InvokeDelegates (l2, sender, eventKey, target);
			}
		}

		/// <summary>
		/// Only inheritable handlers carry over; the copy starts with an empty ordinary dictionary.
		/// </summary>
		public EventDispatcher ShallowCopy()
		{
			EventDispatcher returnValue = new EventDispatcher();
			if (_inheritableEvents == null)
				return returnValue;

			HybridDictionary copy = RepoUtil.CloneHybridDictionary(_inheritableEvents, true);
			returnValue._inheritableEvents = copy;
			return returnValue;
		}

		public void Dispose()
		{
			// Any later call that reads _events throws NullReferenceException.
			_events = null;
		}

		internal static void _InvokeDelegateFromExecutionContext(IStorageProvider qEntry)
		{
			// Entries that are missing or have a null value are left in the queue undeleted.
			if (qEntry == null || qEntry.Value == null)
				return;
			QueuedEvent qevent = qEntry.Value as QueuedEvent;

			qevent.InvokeAsync();
			qEntry.Delete();
		}

		/// <summary>
		/// Example: a key that reads "ValueChangedKey" gives "valuechanged". A key that doesn't end
		/// in "key" is only lower-cased.
		/// </summary>
		public static string _GetMetadataKeyFromEventKey(StorageNodeEventKey eventKey)
		{
			string mdKey = eventKey.ToString().ToLower();
			// trim event postfix on MetadataKeys
			if (mdKey.EndsWith("key"))
				mdKey = mdKey.Substring(0, mdKey.Length - 3);

			return mdKey;
		}

		public void _InvokeDelegates(DelegateWrapper d, IStorageProvider sender, StorageNodeEventKey eventKey, object target)
		{
			ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(d != null, "Cannot invoke null delegate (check before calling).");

			StorageNodeEventArgs ce = new StorageNodeEventArgs(new StorageNode(sender), eventKey, target);
			// Both paths queue the sender's non-volatile reference rather than the provider
			// itself.
			StorageProviderReference spref = sender.GetNonVolatileReference();

			// Outside an execution context the chain goes to its head wrapper's own queue. Inside
			// one, it waits in the shared queue under its metadata key.
			if (_executionContextQueue == null)
				d.AsyncInvoke(spref, ce);
			else
			{
				QueuedEvent qevent = new QueuedEvent(d, spref, ce);
				_executionContextQueue.EnqueueItem(_GetMetadataKeyFromEventKey(eventKey), qevent);
			}
		}
	}
}
