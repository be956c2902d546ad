/*
 * Batches dirtied storage nodes and writes them to disk after a 30-second delay, using an item
 * queued on ThreadManager.SystemProcessQueue. DirtyNode adds a non-volatile node to a static set
 * and schedules a flush. FlushProc swaps that set out, maps each node to its Storage.LocalRoot and
 * calls LocalFlush once for each distinct root address. Suspend and Resume nest through a counter;
 * while it is above zero, FlushProc returns without writing and nodes stay pending. Start has to
 * run first, because DirtyNode ignores nodes until then, and all state is static and shared across
 * the process.
 */
using System;

using System.Collections;

using ValsaVio.Diagnostics;
using ValsaVio.Measurement;

namespace ValsaVio.Client
{
    public class StoreFlusher
    {
        /// <summary>
        /// Passed as both timing arguments of EnqueueDelayedItem.
        /// </summary>
        private const int LAZY_FLUSH_DELAY_SECS = 30;
        /// <summary>
        /// Used as a set: each node is both key and value.
        /// </summary>
        private static Hashtable _nodes = new Hashtable();
        private static bool _started = false;
        private static ZZQueue.IZZQItem _queueEntry = null;

        private static readonly object _suspendLock = new object();
        private static int _suspendCount = 0;
        /// <summary>
        /// Set when an item is queued and cleared when FlushProc starts, so at most one item is
        /// queued at a time.
        /// </summary>
        private static bool _flushScheduled = false;

        /// <summary>mark node as requiring flush to disk</summary>
        public static void DirtyNode(IStorageProvider node)
        {
            // Calls before Start, calls for volatile nodes and repeat calls for a pending node
            // change nothing.
            if (_started &&
                Storage._IsVolatile(node) == false)
            {
                lock (_suspendLock)
                {
                    if (!_nodes.Contains(node))
                    {
                        _nodes[node] = node;
                        ScheduleFlush();
                    }
                }
            }
        }

        public static void Suspend()
        {
            lock (_suspendLock)
            { _suspendCount++; }
        }

        public static void Resume()
        {
            lock (_suspendLock)
            {
                _suspendCount--;
                // The counter can go below zero; FlushProc treats any value of zero or less as not
                // suspended.
                if (_suspendCount <= 0)
                    ScheduleFlush();
            }
        }

        /// <summary>begin operation</summary>
        public static void Start()
        {
            _started = true;
            // Queues nothing unless nodes are already pending.
            ScheduleFlush();
        }

        /// <summary>end operation, optionally doing final flush</summary>
        /// <param name="doPendingFlushes"></param>
        public static void Stop(bool doPendingFlushes)
        {
            if (doPendingFlushes == true)
            {
                // Runs synchronously; if the flusher is suspended, FlushProc returns without
                // writing, which the following log reports.
                FlushProc(null);
                if (_suspendCount > 0)
                    LOG.INFO("StoreFlusher left in suspended state when stopped.  Store changes being lost!");
            }
            else
            {
                // Removes the queued item without writing, leaving dirtied nodes in _nodes.
                ThreadManager.SystemProcessQueue.DequeueItem(_queueEntry);
            }
            _started = false;
        }

        /// <summary>
        /// Schedule _nodes to be saved to disk after a delay.
        /// </summary>
        private static void ScheduleFlush()
        {
            if (_nodes.Count > 0 && _flushScheduled == false)
            {
                _flushScheduled = true;
                _queueEntry = ThreadManager.SystemProcessQueue.EnqueueDelayedItem("StoreFlusherQueueItem",
                    new StorageNodeEventHandler(FlushProc),
                                                                LAZY_FLUSH_DELAY_SECS, LAZY_FLUSH_DELAY_SECS);
            }
        }

        /// <summary>Synchronized node data to storehouse</summary>
        private static void FlushProc(IStorageProvider thisIsAlwaysNull)
        {
            // Cleared before the early return, so a later DirtyNode or Resume can queue a new
            // item.
            _flushScheduled = false;
            if (_started == false || _suspendCount > 0) return;

            lock (_suspendLock)
            {
                TickTimer timer = new TickTimer("StoreFlusher::FlushProc");

                Hashtable roots = new Hashtable();
                Hashtable newNodes = _nodes;
                // The set is swapped out, and nodes added after the swap wait for the next flush.
                _nodes = new Hashtable();

                foreach (IStorageProvider node in newNodes.Keys)
                {
                    IStorageProvider root = ClientStore.Store.LocalRoot(node);
                    if (root == null)   // what we dirtied has no storage support; make it volatile.
                        Storage._MakeVolatile(node);
                    else
                    {
                        // identify root containing dirtied node and flush that root to disk
                        if (!roots.ContainsKey(root.Address))
                            roots.Add(root.Address, root);
                    }
                }

                foreach (DictionaryEntry de in roots)
                {
                    IStorageProvider root = de.Value as IStorageProvider;
                    if (root == null)
                        continue;

                    ClientStore.Store.LocalFlush(root);
                }

                // If nothing was dirtied during the flush, the queued item is removed.
                if (_nodes.Count == 0 && _queueEntry != null)
                {
                    // ... then dequeue flush scheduler for now
                    ThreadManager.SystemProcessQueue.DequeueItem(_queueEntry);
                }

                // Only flushes that take longer than 5000 ms are logged.
                if (timer.ElapsedMS > 5000)
                {
                    LOG.INFO(string.Format("StoreFlusher: writing {0} roots took {1}ms", roots.Count, timer.ElapsedMS));
                }
            }
        }
    }
}
