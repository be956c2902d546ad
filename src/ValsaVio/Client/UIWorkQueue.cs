using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

using ValsaVio.Client;
using ValsaVio.Collections.Specialized;
using ValsaVio.Common;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    /// <summary> 
    /// Executes tasks on the UI thread in a cooperative fashion. 
    /// </summary>
    public class UIWorkQueue
    {

        #region Singleton

        private static UIWorkQueue _workQueue;

        private Thread _workThread;
        private BinaryPriorityQueue _queue;
        private bool _shutDownRequest;
        private Control _control;        
        private Hashtable _taskNames; // key: taskName, value: Task


        // Private construction (singleton)
        private UIWorkQueue()
        {
            _queue = new BinaryPriorityQueue(new TaskPriorityComparer());
            _taskNames = new Hashtable();
        }


        public static Control UIControl
        {
            set { UIWorkQueue.Instance._control = value; }
        }

        public static UIWorkQueue Instance
        {
            get
            {
                // Lazy creation is not locked, so the first access should come from a single
                // thread.
                if (_workQueue == null)
                    _workQueue = new UIWorkQueue();
                return _workQueue;
            }
        }

        #endregion

        #region Task methods

        /// <summary>
        /// True if called from a task queue thread.
        /// </summary>
        public bool InUIWorkQueueThread
        {
            get { return Thread.CurrentThread == _workThread; }
        }

        /// <summary>
        /// Adds task to queue to be executed in a cooperative fashion on the UI thread.
        /// </summary>
        public void AddTask( UIWorkTask task )
        {
            // The queue object is also the lock for _taskNames and _workThread; all changes to
            // them go through it.
            lock (_queue)
            {
                _queue.Insert( task );
                AddTaskName( task );
                // The worker thread is created lazily and ends once the queue drains, so each add
                // after that starts a new one.
                if (_workThread == null)
                    StartThread();
            }
        }

        /// <summary>
        /// Removes task from queue if it is still there.
        /// </summary>
        public void RemoveTask( UIWorkTask task )
        {
            lock (_queue)
            {
                if (_queue.Contains( task ))
                {
                    _queue.Remove( task );
                    if ( task.Name != null )
                        _taskNames.Remove( task.Name );
                }
            }
        }

        /// <summary>
        /// True if task is currently waiting to be completed.
        /// </summary>
        public bool Contains( UIWorkTask task )
        {
            if ( task == null )
                return false;
            else
                return _queue.Contains( task );
        }

        /// <summary>
        /// True if a task with this name is currently waiting to be completed.
        /// </summary>
        public bool Contains( string taskName )
        {
            if ( taskName == null )
                return false;
            else
                return ( _taskNames[ taskName ] != null );
        }

        /// <summary>
        /// If a task with this name is still waiting, it is removed.  True if a matching task was found.
        /// </summary>
        public bool RemoveTaskIfExists( string taskName )
        {
            if (taskName == null)
                return false;
            else
            {
                // The name lookup is done outside the lock; RemoveTask checks again that the task
                // is still queued.
                UIWorkTask task = (UIWorkTask) _taskNames[ taskName ];
                if ( task != null )
                    RemoveTask( task );
                return ( task != null );
            }
        }

        /// <summary>
        /// This blocks the UI from updating while the task is completed.
        /// </summary>
        public void EnsureTaskIsCompleted( string taskName )
        {
            if ( taskName != null )
            {
                UIWorkTask task = null;
                task = (UIWorkTask) _taskNames[ taskName ];
                // Runs the task on the calling thread right away, ahead of its place in the queue.
                if ( task != null )
                    DoTask( task );
            }
        }

        /// <summary>
        /// This changes the priority of the task.  In the current implementation, this is an expensive operation.
        /// </summary>
        public void ChangePriority( string taskName, int newPriority )
        {
            UIWorkTask task = (UIWorkTask) _taskNames[ taskName ];
            if ( task != null )
                task.Priority = newPriority;
        }

        /// <summary>
        /// Stops processing of any future UIWorkTasks still in the queue.
        /// </summary>
        public static void ShutDown()
        {
            // Only the flag is set: the current task finishes and the loop stops after it. Tasks
            // added later start a new thread that runs one task before checking the flag.
            if ( UIWorkQueue.Instance != null )
                UIWorkQueue.Instance._shutDownRequest = true;
        }


        internal void AddTaskName( UIWorkTask task )
        {
            if ( task.Name != null )
                _taskNames[ task.Name ] = task;
        }

        internal void RemoveTaskName( UIWorkTask task )
        {
            if ( task.Name != null )
                _taskNames.Remove( task.Name );
        }

        /// <summary>
        /// Re-inserting repositions the task under its new priority; a task already taken off the
        /// queue is left alone.
        /// </summary>
        internal void UpdatePriority( UIWorkTask task )
        {
            lock ( _queue )
            {
                if (_queue.Contains( task ))
                {
                    _queue.Remove(task);
                    _queue.Insert( task );
                }
            }   
        }

        #endregion

        #region UI work thread

        private void StartThread()
        {
            if (_workThread == null)
            {
                _workThread = new Thread( TaskProc );
                // Below normal priority keeps the worker from starving the UI thread.
                _workThread.Priority = ThreadPriority.BelowNormal;
                _workThread.Start();
            }
        }

        // NOTE: this method runs on a separate thread.
        //   IT MUST INVOKE ALL UI OPERATION ON THE UI THREAD.
        private void TaskProc()
        {
            UIWorkTask nextTask;
            do
            {
                nextTask = null;
                lock ( _queue )
                {
                    if ( _queue.Count > 0 )
                        nextTask = (UIWorkTask) _queue.Peek();
                }

                if ( nextTask != null )
                {
                    // NOTE: this blocking may in fact break operation of UIWorkQueue as it
                    //   is designed now.  Some tasks start animations that must run for a
                    //   hard-coded amount time (ex. 800ms).  The UIWorkQueue should be
                    //   refactored to allow tasks to specify constraints on when they
                    //   can be preempted.
                    // With no animator registered there is no mutex to wait for.
                    if ( Util.IsAnimating )
                    {
                        // Waiting and at once releasing only blocks until any running animation
                        // lets go of the mutex; the mutex is not held while the task runs.
                        Util.AnimationMutex.WaitOne();
                        Util.AnimationMutex.ReleaseMutex();
                    }

                    // The task is only peeked above; DoTask removes it under the lock, so a task
                    // removed meanwhile is skipped rather than run twice.
                    DoTask( nextTask );

                    // let the main thread run for this time, if it needs to
                    Thread.Sleep( 150 ); // milliseconds
                }
            }
            while ( _queue.Count > 0 && !_shutDownRequest );

            // Re-checking under the lock closes the gap where AddTask saw a live thread and so
            // started none after this loop ended; without it a task could sit unrun.
            lock ( _queue )
            {
                // Clearing the field first lets StartThread create a fresh thread when work
                // arrived late.
                _workThread = null;
                if (_queue.Count > 0 && !_shutDownRequest)
                    StartThread();
            }
        }

        private void DoTask( UIWorkTask task )
        {
            // A task already run or removed is no longer in the queue, so it is set to null and
            // not run again; this also covers EnsureTaskIsCompleted racing the worker.
            lock ( _queue )
            {
                if ( _queue.Count > 0 && _queue.Contains( task ) )
                {
                    _queue.Remove(task);
                    if ( task != null && task.Name != null )
                        _taskNames.Remove( task.Name );
                }
                else
                    task = null;
            }
            // DoTask defers to the DoFullTask implementation in every class its used in
            // so it will be pulled in by an invoke call to correctly indicate UI threading
            // regardless.
            if ( task != null )
                if ( task.RequiresUIThread )
                    DoTaskInUIThread( task );
                else
                    task.DoTask();
        }

        private void DoTaskInUIThread( UIWorkTask task )
        {
            try
            {
                // Invoke blocks this thread until the UI thread has run the task, so tasks never
                // overlap. _control must be set through UIControl before any UI task runs.
                _control.Invoke( new EventHandler( task.DoFullTask ) );
            }
            catch ( Exception e )
            {
                // A failed invoke is logged and the loop goes on with the next task.
                LOG.WARN(e, "Invoke to do UI task failed");
            }
        }

        # endregion

        #region Task Priority Comparer

        // tasks later in the sorted list will happen first
        internal class TaskPriorityComparer : IComparer
        {
            /// <summary>
            /// Priority difference: a higher Priority sorts later and so runs first, e.g. 5 vs 2
            /// gives 3. Non-task arguments compare as equal.
            /// </summary>
            public int Compare( object x, object y )
            {
                if ( x is UIWorkTask && y is UIWorkTask )
                    return (( x as UIWorkTask ).Priority - ( y as UIWorkTask ).Priority);
                else
                    return 0;
            }
        }

        #endregion
    }
}
