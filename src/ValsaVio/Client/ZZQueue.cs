/*
 * Keeps named work entries as child nodes of a storage node and runs callbacks for them when
 * processed. The public enqueue methods wrap their arguments in IZZQItem objects, buffer them in
 * an in-memory GenericQueue and ask the controller to schedule processing. transferItems later
 * drains that buffer into the store, with each item writing itself through a
 * SerializeIntoStoreNode override that calls the matching private _EnqueueItem. DoProcess walks
 * the stored entries, honours per-entry intervals and next-check times, runs the entry's own
 * callback or the queue-wide one, and returns the milliseconds to sleep. The _inDoProcess and
 * _processRequested flags block re-entry and turn a request made mid-pass into a zero sleep.
 */
namespace ValsaVio.Client {
using System;

public class ZZQueue {

    /// <summary>
    /// Property keys on each stored entry: the period in seconds, the DateTime of the next due run,
    /// and the entry's own callback.
    /// </summary>
    private const string _QITEM_INTERVAL_	= "interval";
    private const string _QITEM_NEXT_CHECK_	= "nextupdate";
    private const string _QITEM_CALLBACK_	= "callback";
    /// <summary>
    /// 3600000 ms is one hour; DoProcess returns this when nothing due sooner was found.
    /// </summary>
    public const int    _ZZQUEUE_DEFAULT_SLEEP_TIME_ = 3600000;

    /// <summary>
    /// When false, DoProcess returns the default sleep without transferring or running anything, so
    /// new items stay buffered unless FindItem or DequeueItem transfers them.
    /// </summary>
    public virtual bool Enabled {
    	get { return _enabled; }
        set { _enabled = value; }
    }

    /// <summary>
    /// The queue-wide handler, used for entries that store no callback of their own.
    /// </summary>
    public StorageNodeEventHandler   Callback;
    /// <summary>
    /// The reference also serves as the lock object around every read and write of the stored
    /// entries.
    /// </summary>
    public StorageProviderReference  Queue	{ get{ return _queueStore; } }

    /// <summary>
    /// Enqueue calls add here without taking the Queue lock; entries reach the store only when
    /// transferItems runs.
    /// </summary>
    private readonly GenericQueue				_inbound_queue;
    private readonly IQueueController			_controller;
    private readonly StorageProviderReference	_queueStore;
    /// <summary>
    /// Set when processing is requested during a pass, so DoProcess returns 0 to ask for an
    /// immediate rerun.
    /// </summary>
    private bool								_processRequested	= false;
    private bool								_inDoProcess		= false;
    private bool                                _enabled            = true;

    public ZZQueue(StorageProviderReference queueStore, StorageNodeEventHandler callback, IQueueController controller) {
        _controller	= controller;
        _queueStore	= queueStore;
        Callback	= callback;

        _inbound_queue	= new GenericQueue();
    }


    /// <summary>
    /// Returns the buffered item, not a store node; the entry shows up in the store only after the
    /// next transfer. The same holds for every enqueue overload.
    /// </summary>
    public virtual IZZQItem EnqueueItem(string name) {
    	BasicZZQItem item = new BasicZZQItem(name);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

        return item;
    }

    /// <summary>
    /// A second enqueue under an existing name merges its event with the stored one through
    /// QueuedEvent.Combine.
    /// </summary>
    public IZZQItem EnqueueItem(string name, QueuedEvent qe) {
    	QueuedEventItem item = new QueuedEventItem(name, qe);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

    	return item;
    }

    public IZZQItem EnqueueItem(string name, StorageNodeEventHandler itemCallback, QueuedEvent qe) {
    	QueuedEventAndCallbackItem item = new QueuedEventAndCallbackItem(name, itemCallback, qe);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

        return item;
    }

    public IZZQItem EnqueueItem(string name, StorageNodeEventHandler itemCallback) {
    	CallbackItem item = new CallbackItem(name, itemCallback);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

        return item;
    }

    /// <summary>
    /// Both values are seconds, and the delay is measured from transfer time, not from this call.
    /// For example, period 60 and delay 5 first runs about 5 s after transfer, then every 60 s.
    /// </summary>
    public IZZQItem EnqueueDelayedItem(string name, StorageNodeEventHandler itemCallback, long periodSecs, long delaySecs) {
    	PeriodicCallbackWithIntialDelayItem item = new PeriodicCallbackWithIntialDelayItem(name, itemCallback, periodSecs, delaySecs);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

    	return item;
    }

    /// <summary>
    /// Same scheduling as EnqueueDelayedItem, but the callback takes no arguments and DoProcess
    /// calls it directly.
    /// </summary>
    public IZZQItem EnqueueDelayedTriggerItem(string name, TriggerEventHandler itemCallback, long periodSecs, long delaySecs) {
    	PeriodicTriggerWithIntialDelayItem item = new PeriodicTriggerWithIntialDelayItem(name, itemCallback, periodSecs, delaySecs);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

    	return item;
    }

    /// <summary>
    /// Each string-keyed hashtable entry becomes a property of the stored node; non-string keys are
    /// dropped.
    /// </summary>
    public IZZQItem EnqueueItem(string name, StorageNodeEventHandler itemCallback, System.Collections.Hashtable children) {
    	CallbackWithHashtableItem item = new CallbackWithHashtableItem(name, itemCallback, children);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

    	return item;
    }


    /// <summary>
    /// No callback is stored, so each period the queue-wide Callback runs with this entry.
    /// </summary>
    public IZZQItem EnqueueItem(string name, long period) {
    	BasicPeriodicItem item = new BasicPeriodicItem(name, period);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

        return item;
    }

    public IZZQItem EnqueueItem(string name, long period, StorageNodeEventHandler itemCallback) {
    	PeriodicCallbackItem item = new PeriodicCallbackItem(name, itemCallback, period);

        _inbound_queue.EnqueueItem(item);
        _RequestProcess();

        return item;
    }


    /// <summary>
    /// Transfers first so an item enqueued but not yet written can still be found.
    /// </summary>
    public IStorageProvider FindItem(string name) {
        transferItems();
        return Queue.FindKey(name);
    }

    /// <summary>
    /// Transfers first so a still-buffered item with this name is in the store to delete, and is
    /// not written back by a later transfer.
    /// </summary>
    public void DequeueItem(string name) {
        transferItems();

        lock (Queue) {
        	IStorageProvider	itemsp = Queue.OpenKey(name);

        	itemsp.Delete();
        }
    }

    public void DequeueItem(IZZQItem qitem) {
    	DequeueItem(qitem.GetName());
    }

    /// <summary>
    /// The node must be a direct child of the queue's store, or the constraint check fails.
    /// </summary>
    public void DequeueItem(IStorageProvider qEntry) {
        transferItems();

        lock (Queue) {
        	ValsaVio.Diagnostics.CONSTRAINT.REQUIRE((object)qEntry.Parent == (object)Queue._Store, "Attempting to dequeue an item that is not a direct child of the ZZQueue");
        	qEntry.Delete();
        }
    }

    public void RequestProcess() {
        _RequestProcess();
    }

    /// <summary>
    /// Each pass runs all due entries and returns how long the caller should wait: the default
    /// hour, the time until the nearest future due entry, 1000 ms during animation, or 0 when
    /// processing was requested mid-pass.
    /// </summary>
    public int DoProcess() {
    	int	nextSleepTime = _ZZQUEUE_DEFAULT_SLEEP_TIME_;

    	if (!Enabled) return nextSleepTime;

        // avoid re-entrancy
        lock (this) {
            // A second caller, such as another thread or a callback calling DoProcess, leaves at
            // once with the default sleep.
            if (_inDoProcess) return nextSleepTime;

            _inDoProcess = true;
        }

        try {
        // The whole pass, callbacks included, holds the Queue lock, so other threads' transfers
        // and dequeues wait until it ends.
        lock (Queue) {
            transferItems();

            IStorageProvider queue = Queue;

            if (queue.HasChildren) {
 				string[] items;

				// Works from a snapshot of keys, so entries removed during the loop are handled by
				// the null check below.
				lock (this) items = queue.GetSubItemKeys();

   				foreach (string itemname in items) {
 
 					// Stops the pass early and asks to return in one second; entries not yet
 					// reached wait for the next pass.
 					if (ValsaVio.Common.Util.IsAnimating) {
 						ValsaVio.Diagnostics.LOG.INFO("[ZZQueue] Skipping DoProcess to allow animation to complete, sleeping 1000 ms");
 						nextSleepTime = 1000;
 						break;
 					}
  
 					IStorageProvider	qitem = queue.FindKey(itemname);
 
 					// check for itemname in case of multithreading issues
 					if (qitem == null) {
                        // The entry was removed after the snapshot, for example by an earlier
                        // callback in this pass.
                        continue;
 					}
 
 					// otherwise refresh our view of qitem from the PersistentStore
 					qitem = queue.OpenKey(itemname);
 
 					StorageNodeEventHandler	callback = Callback;
 
 					// if applicable check interval
 					if (qitem[_QITEM_INTERVAL_] != null) {
 						// The stored period is seconds; 60 becomes 60 × TimeSpan.TicksPerSecond
 						// ticks.
 						TimeSpan	interval = new TimeSpan(((long)qitem[_QITEM_INTERVAL_]) * TimeSpan.TicksPerSecond);
 						// An entry with a zero period never runs but stays in the store.
 						if (interval.Ticks == 0) {
                             // hm...qitem interval is 0
 							continue;
 						}
 
 						// A missing next-check time means the entry is due now.
 						DateTime	callback_time = System.DateTime.Now;
 						if (qitem[_QITEM_NEXT_CHECK_] != null) callback_time = (DateTime)qitem[_QITEM_NEXT_CHECK_];
 						if (callback_time > System.DateTime.Now) {
                             TimeSpan to_go = callback_time.Subtract(System.DateTime.Now);
                             // Shrinks the sleep to the nearest future run; an entry due in 2.5 s
                             // yields 2500 ms unless something sooner was found.
                             if (to_go.TotalMilliseconds < nextSleepTime) nextSleepTime = (int) to_go.TotalMilliseconds;
 							continue;
 						}
 
 						// Advances from the scheduled time, not from now, to keep cadence. A pass
 						// several intervals late leaves the new time still in the past, so the
 						// entry runs again on the next pass.
 						callback_time = callback_time.Add(interval);
 						qitem[_QITEM_NEXT_CHECK_] = callback_time;
 					}
 
                    // An entry's own callback overrides the queue-wide one and must be a
                    // StorageNodeEventHandler, or a TriggerEventHandler, which takes no arguments.
                    if (qitem[_QITEM_CALLBACK_] is TriggerEventHandler) {
                        ((TriggerEventHandler)qitem[_QITEM_CALLBACK_])();
                        // A trigger entry is handled completely here. Nothing in this loop removes
                        // an entry after it runs, so an entry without an interval runs on every
                        // pass until dequeued.
                        continue;
                    }
                    if (qitem[_QITEM_CALLBACK_] != null) {
                        callback = qitem[_QITEM_CALLBACK_] as StorageNodeEventHandler;
                        // A stored callback of any other delegate type fails this constraint.
                        ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(callback != null,	"Invalid Queue Entry, Callback not a valid QueueProcessCallback.");
                    }
                    else {
                        callback = Callback;
                    }

                    if (callback != null) {
                        ValsaVio.Diagnostics.LOG.INFO("[ZZQUEUE] processing event ");
                        callback(qitem);
                    }
                }
            }
        }

        } finally {
        // Runs even when a callback throws, so a failing callback cannot block later passes.
        lock (this) _inDoProcess = false;
        }

        // check if somebody requested process while we were busy with callback
        if (_processRequested) {
            _processRequested = false;
            return 0;
        }
        
    	return nextSleepTime;
    }

    /// <summary>
    /// Each buffered item writes itself through its SerializeIntoStoreNode override; holding the
    /// Queue lock keeps a transfer from interleaving with a pass or a dequeue.
    /// </summary>
    private void transferItems() {
        lock (Queue) {
            IZZQItem	item = null;

            while ((item = _inbound_queue.dequeueNextItem() as IZZQItem) != null) {
                item.SerializeIntoStoreNode(this);
            }
        }
    }


	// ---------------------------------------------------------------------------------------------------
    private IStorageProvider _EnqueueItem(string name) {
        // Base step shared by all private writers. Nested locks on Queue are allowed because the
        // monitor is re-entrant for the same thread.
        lock (Queue) {
            return Queue.OpenKey(name);
        }
    }

    private IStorageProvider _EnqueueItem(string name, QueuedEvent qe) {
        lock (Queue) {
            IStorageProvider	itemsp = _EnqueueItem(name);

            // The event is kept as the node's own value; a missing or non-QueuedEvent value reads
            // as null before combining.
            QueuedEvent	qe_current = ((NonEventingStorageNode)itemsp)._Value as QueuedEvent;
            ((NonEventingStorageNode)itemsp)._Value = QueuedEvent.Combine(qe_current, qe);

            return itemsp;
        }
    }

    private IStorageProvider _EnqueueItem(string name, StorageNodeEventHandler itemCallback, QueuedEvent qe) {
        lock (Queue) {
            IStorageProvider	itemsp = _EnqueueItem(name, qe);

            itemsp[_QITEM_CALLBACK_] = itemCallback;

            return itemsp;
        }
    }
 
    private IStorageProvider _EnqueueItem(string name, StorageNodeEventHandler itemCallback) {
        lock (Queue) {
            IStorageProvider itemsp = _EnqueueItem(name);

            itemsp[_QITEM_CALLBACK_] = itemCallback;

            return itemsp;
        }
    }

    private IStorageProvider _EnqueueDelayedItem(string name, StorageNodeEventHandler itemCallback, long periodSecs, long delaySecs) {
    	IStorageProvider	itemsp;
    	
        lock (Queue) {
            itemsp = _EnqueueItem(name);

            itemsp[_QITEM_CALLBACK_]	= itemCallback;
            itemsp[_QITEM_INTERVAL_]	= periodSecs;
            // The first run is due delaySecs after this moment; later runs follow every
            // periodSecs.
            itemsp[_QITEM_NEXT_CHECK_]	= System.DateTime.Now.Add(new TimeSpan(delaySecs * TimeSpan.TicksPerSecond));
        }

        // When reached through transferItems inside DoProcess, _inDoProcess is true, so this only
        // sets _processRequested and that pass returns 0.
        _RequestProcess();

        return itemsp;
    }

    private IStorageProvider _EnqueueDelayedTriggerItem(string name, TriggerEventHandler itemCallback, long periodSecs, long delaySecs) {
    	IStorageProvider	itemsp;
    	
        lock (Queue) {
            itemsp = _EnqueueItem(name);

            itemsp[_QITEM_CALLBACK_]	= itemCallback;
            itemsp[_QITEM_INTERVAL_]	= periodSecs;
            itemsp[_QITEM_NEXT_CHECK_]	= System.DateTime.Now.Add(new TimeSpan(delaySecs * TimeSpan.TicksPerSecond));
        }

        _RequestProcess();

        return itemsp;
    }

    private IStorageProvider _EnqueueItem(string name, StorageNodeEventHandler itemCallback, System.Collections.Hashtable children) {
        lock (Queue) {
            IStorageProvider itemsp = _EnqueueItem(name);

            itemsp[_QITEM_CALLBACK_] = itemCallback;
            AddChildren(itemsp, children);
            
            return itemsp;
        }
    }


	// ---------------------------------------------------------------------------------------------------
    private IStorageProvider _EnqueueItem(string name, long period) {
        lock (Queue) {
            IStorageProvider itemsp = _EnqueueItem(name);
            itemsp[_QITEM_INTERVAL_] = period;
            return itemsp;
        }
    }

    private IStorageProvider _EnqueueItem(string name, long period, StorageNodeEventHandler itemCallback) {
        lock (Queue) {
            IStorageProvider itemsp = _EnqueueItem(name, period);
            itemsp[_QITEM_CALLBACK_] = itemCallback;
            return itemsp;
        }
    }


	/// <summary>
	/// Values are written after the callback key is set, so a child named "callback" or "interval"
	/// overrides the scheduling values written before it.
	/// </summary>
	protected static void AddChildren(IStorageProvider item, System.Collections.Hashtable children) {
		foreach (System.Collections.DictionaryEntry kvp in children) {
			string  child_key = kvp.Key as string;
			if (child_key != null) item[child_key] = kvp.Value;
		}
	}

    /// <summary>
    /// During a pass it only records the request; otherwise it hands off to the controller, and
    /// does nothing when there is none. Both flags are read without a lock.
    /// </summary>
    protected void _RequestProcess() {
        if (_inDoProcess) _processRequested = true;
        else if (_controller != null) _controller.RequestProcess(this);
    }


    // ---------------------------------------------------------------------------------------------------
    public class BasicZZQItem: GenericQueue.GenericQueueItem, IZZQItem {
    	/// <summary>
    	/// Set by the constructor and read at transfer time as the key of the stored entry.
    	/// </summary>
    	internal string	_name;

        public BasicZZQItem(string name) {
        	_name = name;
        }

        public string GetName() {
        	return	_name;
        }

        /// <summary>
        /// Each subclass overrides this to call the _EnqueueItem variant matching its fields.
        /// </summary>
        public virtual IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name);
        }
    }

    public class QueuedEventItem: BasicZZQItem {
    	internal QueuedEvent	_qe			= null;

        public QueuedEventItem(string name, QueuedEvent qe) : base(name) {
        	_qe	= qe;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name, _qe);
        }
    }

    public class CallbackItem: BasicZZQItem {
        internal StorageNodeEventHandler	_callback		= null;

    	public CallbackItem(string name, StorageNodeEventHandler callback) : base(name) {
    		_callback	= callback;
    	}

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name, _callback);
        }
    }

    public class QueuedEventAndCallbackItem: BasicZZQItem {
        internal StorageNodeEventHandler	_callback		= null;
        internal QueuedEvent				_qe				= null;
    	
        public QueuedEventAndCallbackItem(string name, StorageNodeEventHandler callback, QueuedEvent qe) : base(name) {
        	_name				= name;
        	_callback			= callback;
        	_qe					= qe;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name, _callback, _qe);
        }
    }

    public class PeriodicCallbackItem: CallbackItem {
        internal long		_periodSecs;

        public PeriodicCallbackItem(string name, StorageNodeEventHandler callback, long periodSecs) : base(name, callback) {
        	_periodSecs	= periodSecs;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name, _periodSecs, _callback);
        }
    }

    /// <summary>
    /// Reuses the callback and period of its base and adds the initial delay.
    /// </summary>
    public class PeriodicCallbackWithIntialDelayItem: PeriodicCallbackItem {
        internal readonly long	_delaySecs;

        public PeriodicCallbackWithIntialDelayItem(string name, StorageNodeEventHandler callback, long periodSecs, long delaySecs) : base(name, callback, periodSecs) {
        	_delaySecs	= delaySecs;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueDelayedItem(_name, _callback, _periodSecs, _delaySecs);
        }
    }

    /// <summary>
    /// Stores a no-argument trigger rather than a StorageNodeEventHandler, so it derives from
    /// BasicZZQItem instead of the callback items.
    /// </summary>
    public class PeriodicTriggerWithIntialDelayItem: BasicZZQItem {
        internal readonly long		_delaySecs;
        internal readonly long		_periodSecs;
       	internal readonly TriggerEventHandler	_callback;

    	
    	public PeriodicTriggerWithIntialDelayItem(string name, TriggerEventHandler callback, long periodSecs, long delaySecs) : base(name) {
        	_callback	= callback;
        	_periodSecs	= periodSecs;
        	_delaySecs	= delaySecs;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueDelayedTriggerItem(_name, _callback, _periodSecs, _delaySecs);
        }
    }

    public class BasicPeriodicItem: BasicZZQItem {
        internal readonly long	_periodSecs;

        public BasicPeriodicItem(string name, long periodSecs) : base(name) {
        	_periodSecs	= periodSecs;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name, _periodSecs);
        }
    }

    /// <summary>
    /// The hashtable reference is kept until transfer, so changes made to it before then are what
    /// get written.
    /// </summary>
    public class CallbackWithHashtableItem: CallbackItem {
        internal readonly System.Collections.Hashtable	_children		= null;

        public CallbackWithHashtableItem(string name, StorageNodeEventHandler callback, System.Collections.Hashtable children) : base(name, callback) {
        	_children			= children;
        }

        public override IStorageProvider SerializeIntoStoreNode(ZZQueue zzqueue) {
        	return	zzqueue._EnqueueItem(_name, _callback, _children);
        }
    }


    // ---------------------------------------------------------------------------------------------------
	public interface IQueueController {
        /// <summary>
        /// Called by _RequestProcess when work arrives outside a pass; the implementer is expected
        /// to arrange a later DoProcess call.
        /// </summary>
        void RequestProcess(ZZQueue queue);
    }

    public interface IZZQItem: GenericQueue.IGenericQueueItem {
        /// <summary>
        /// Writes the item into the given queue's store and returns the entry node; called from
        /// transferItems.
        /// </summary>
        IStorageProvider	SerializeIntoStoreNode(ZZQueue zzqueue);
        string				GetName();
    }
}
}
