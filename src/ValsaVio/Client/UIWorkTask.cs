using System;

namespace ValsaVio.Client
{
    /// <summary>
    /// This class lets you specify a task for a UIWorkQueue and choose whether
    /// that task requires the thread that is executing tasks to be the GUI
    /// thread or not.  If none of your tasks require the use of the UI, a
    /// UIWorkQueue will actually guarantee that its tasks will NOT be run on
    /// the GUI thread.  If even one task in a queue requires the GUI thread,
    /// then the entire timeslice will be run on the GUI thread.
    /// </summary>
    public class UIWorkTask
    {
        #region Properties

        public UIWorkTask(int priority)
        {
            _priority = priority;
        }

        public UIWorkTask(int priority, Task task)
        {
            _priority = priority;
            _task = task;
        }

        private Task _task;
        public int Priority
        {
            get 
            { 
                return _priority; 
            }
            set 
            { 
                // Only a real change notifies the queue, so assigning the same priority causes no
                // queue update.
                if (_priority != value)
                {
                    _priority = value;
                    // The field is set first so the queue sees the new priority.
                    UIWorkQueue.Instance.UpdatePriority(this);
                }
            }
        }
        private string _name;
        public void SetTask(UIWorkTask.Task task)
        {
            _task = task;
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (UIWorkQueue.Instance.Contains(this))
                {
                    // Remove the entry under the old name before changing it, so the queue's name
                    // lookup never keeps a stale key; re-adding afterwards files it under the new
                    // name.
                    UIWorkQueue.Instance.RemoveTaskName(this);
                    _name = value;
                    UIWorkQueue.Instance.AddTaskName(this);
                }
                else
                    _name = value;
            }
        }
        private int _priority = 10;
        /// <summary>
        /// Tasks need the GUI thread by default; set this false to let the timeslice run elsewhere.
        /// </summary>
        private bool _requiresUIThread = true;
        public bool RequiresUIThread 
        {
            get 
            { 
                return _requiresUIThread; 
            }
            set 
            { 
                _requiresUIThread = value; 
            }
        }


        #endregion

        /// <summary>
        /// This is the default implementation of the DoTask method.  It calls the
        /// private Task that was passed in on initialization.  If you need to do
        /// more than one task in the timeslice that the UIWorkQueue requested,
        /// you can derive from UIWorkTask and override this function in your own
        /// class.
        /// </summary>
        public virtual void DoTask()
        {
            // With no task supplied, DoTask does nothing until SetTask provides one.
            if(_task != null)
                _task();
        }


        // Delegate that handles UIWorkQueue callbacks.
        internal void DoFullTask(object sender, EventArgs e)
        {
            // Sender and event arguments are ignored.
            DoTask();
        }

        /// <summary>
        /// This is the default task implementation that identifies the
        /// signature of the function that needs to be called in a derived task.
        /// </summary>
        public delegate void Task();
    }
}
