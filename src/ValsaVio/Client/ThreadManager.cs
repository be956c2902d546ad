using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Threading;
using Timer = System.Windows.Forms.Timer;

namespace ValsaVio.Client
{
    /// <summary>
    /// Support class for managing threaded queue processes.
    /// </summary>
    /// <seealso cref="ValsaVio.Client.ZZQueue"/>
    public class ThreadManager
    {
        private const string _THREAD_MANAGER_PATH_ = "system/threads";
        private const string _TM_UITHREAD_INTERVAL_ = "ui/interval";
        private const string _TM_UITHREAD_QUEUE_ = "ui/queue";
        private const string _TM_SYSTHREAD_INTERVAL_ = "background/interval";
        private const string _TM_SYSTHREAD_QUEUE_ = "background/queue";
        private const long _TM_UITHREAD_INTERVAL_DEAULT_ = 1;
        private const long _TM_SYSTHREAD_INTERVAL_DEFAULT = 60;
        private const long _TM_SYSTHREAD_STARTUP_DELAY = 2;
        private const long _MILLISECONDS_ = 1000;

        /// <summary>
        /// The <see cref="ValsaVio.Client.ZZQueue"/> that operates on the User Interface Thread.
        /// </summary>
        public static ZZQueue UIProcessQueue;

        /// <summary>
        /// The <see cref="ValsaVio.Client.ZZQueue"/> that operates on the System Thread.
        /// </summary>
        public static ZZQueue SystemProcessQueue;

        /// <summary>
        /// The <see cref="System.Threading.Thread"/> that operates <see cref="UIProcessQueue"/>.
        /// </summary>
        public static Thread UIZZQueueThread;

        /// <summary>
        /// The <see cref="System.Threading.Thread"/> that operates <see cref="SystemProcessQueue"/>.
        /// </summary>
        public static Thread SystemZZQueueThread;

        /// <summary>
        /// The <see cref="Thread"/> event used to signal the UI <see cref="Thread"/>.
        /// </summary>
        public static AutoResetEvent UIEvent = null;

        /// <summary>
        /// The <see cref="Thread"/> event used to signal the System <see cref="Thread"/>.
        /// </summary>
        public static AutoResetEvent SystemEvent = null;

        /// <summary>
        /// The <see cref="Thread"/> event used to notify the main <see cref="Thread"/> that the System <see cref="Thread"/> is complete.
        /// </summary>
        public static ManualResetEvent SystemDoneEvent = null;

        /// <summary>
        /// The number of milliseconds to wait on the System <see cref="Thread"/> before processing
        /// the <see cref="SystemProcessQueue"/> again.
        /// </summary>
        public static int systemWaitMilliseconds = 100;

        private static Timer _SystemTimer;

        private static bool _Enabled = true;

        private static StorageProviderReference _ThreadManagerRoot;
        private static ThreadManagerQueueController _controller;
        private static ThreadManager _singletonInstance;

        /// <summary>
        /// Whether the ThreadManager's processing threads should be continuing to run.
        /// </summary>
        public static bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; }
        }

        /// <summary>
        /// The <see cref="Control"/> being used by the main Windows application
        /// </summary>
        public static Control UIControl
        {
            // _controller exists only after Start, so this property is valid only after Start.
            get { return _controller.UIControl; }
            set
            {
                lock (_controller)
                {
                    _controller.UIControl = value;
                }
            }
        }

        public static void Start()
        {
            // Start may run only once until Stop clears _singletonInstance.
            ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(_singletonInstance == null, "ThreadManager.Start called twice.");
            _singletonInstance = new ThreadManager();

            // This sets _ThreadManagerRoot, which the queue keys below are opened from, so it must
            // run first.
            _CheckConfig();

            _controller = new ThreadManagerQueueController();

            IStorageProvider uiQueueStorage = _ThreadManagerRoot.OpenKey(_TM_UITHREAD_QUEUE_);
            Storage._MakeVolatile(uiQueueStorage);
            IStorageProvider sysQueueStorage = _ThreadManagerRoot.OpenKey(_TM_SYSTHREAD_QUEUE_);
            Storage._MakeVolatile(sysQueueStorage);
            UIProcessQueue = new ZZQueue(uiQueueStorage.GetNonVolatileReference(), null, _controller);
            SystemProcessQueue = new ZZQueue(sysQueueStorage.GetNonVolatileReference(), null, _controller);

            _Enabled = true;

            UIEvent = new AutoResetEvent(false);
            SystemEvent = new AutoResetEvent(false);
            SystemDoneEvent = new ManualResetEvent(false);

            UIZZQueueThread = new Thread(new ThreadStart(UIZZQueueThreadProc));
            SystemZZQueueThread = new Thread(new ThreadStart(SystemZZQueueThreadProc));

            UIZZQueueThread.Priority = ThreadPriority.BelowNormal;
            // The system queue runs at the lowest priority so background work yields to the UI.
            SystemZZQueueThread.Priority = ThreadPriority.Lowest;
            UIZZQueueThread.Start();
            SystemZZQueueThread.Start();
        }

        private static void _UIThreadDoProcess(object sender, EventArgs e)
        {
            // Pumps pending window messages before this pass blocks the UI thread.
            Application.DoEvents();
            ValsaVio.Diagnostics.LOG.DEBUG("[ZZQUEUE] Launching on UI Thread");
            int realWaitTime = UIProcessQueue.DoProcess();
            // Reschedules the next UI pass after the wait that DoProcess returned.
            _controller.SetUITimer(realWaitTime);
        }

        public static void UIZZQueueThreadProc()
        {
            while (_Enabled)
            {
                lock (_controller)
                {
                    if (UIControl != null)
                    {
                        // Invoke runs _UIThreadDoProcess on the UI thread and blocks this thread
                        // until it returns. Holding the lock keeps UIControl from being swapped
                        // between the null check and the call.
                        UIControl.Invoke(new EventHandler(_UIThreadDoProcess));
                    }
                }

                // Woken by RequestProcess, by a UI timer tick or by Stop. Each Set on the
                // AutoResetEvent releases one pass.
                UIEvent.WaitOne();
            }
        }

        public static void SystemZZQueueThreadProc()
        {
            while (_Enabled)
            {
                ValsaVio.Diagnostics.LOG.DEBUG("[ZZQUEUE] Launching on System Thread");
                int realWaitTime = SystemProcessQueue.DoProcess();
                // SetSystemTimer reads this value on the UI thread to size the next timer.
                systemWaitMilliseconds = realWaitTime;

                lock (_controller)
                {
                    if (UIControl != null)
                    {
                        // The Forms Timer raises Tick through the UI thread's message loop, so the
                        // system timer is created on the UI thread via Invoke.
                        UIControl.Invoke(new EventHandler(SetSystemTimer));
                    }
                    else
                    {
                        // -1 means no UI control exists to host the Forms timer, so this thread
                        // polls once a second instead of waiting on a timer that would never be
                        // created.
                        systemWaitMilliseconds = -1;
                    }
                }

                if (systemWaitMilliseconds == -1)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    SystemEvent.WaitOne();
                }
            }

            // This is one last pass after Enabled turns false, so items queued during shutdown are
            // processed before Stop deletes the queue.
            SystemProcessQueue.DoProcess();
            SystemDoneEvent.Set();
        }

        public static void Stop()
        {
            ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(_singletonInstance != null, "ThreadManager.Stop called before Start.");

            // Cleared before the events are set, so each woken thread sees the flag and leaves its
            // loop instead of processing again.
            _Enabled = false;

            SystemEvent.Set();
            UIEvent.Set();
            // The UI queue is drained here, on the calling thread, because its worker exits on
            // wake-up without processing again.
            UIProcessQueue.DoProcess();

            // The system thread does a final DoProcess before setting this event. The queues are
            // deleted only after that, so the last pass never runs on a deleted queue.
            // Window messages are pumped while waiting, so a worker's Invoke onto this thread can
            // complete.
            while (!SystemDoneEvent.WaitOne(100, false))
            {
                Application.DoEvents();
            }

            SystemProcessQueue.Queue.Delete();
            UIProcessQueue.Queue.Delete();

            _singletonInstance = null;
        }

        /// <summary>
        /// Called when the timer for a System Thread cycle elapses.
        /// </summary>
        /// <param name="sender">The caller.</param>
        /// <param name="e">The arguments.</param>
        private static void _OnSystemThreadTick(object sender, EventArgs e)
        {
            // SystemEvent is null until Start creates it.
            if (SystemEvent != null)
            {
                SystemEvent.Set();
            }
        }

        private static void SetSystemTimer(object sender, EventArgs e)
        {
            if (_Enabled)
            {
                if (_SystemTimer != null)
                {
                    // The old timer is disabled before it is dropped, so its Tick stops firing and
                    // only one system timer drives the event.
                    _SystemTimer.Enabled = false;
                    _SystemTimer = null;
                }

                // A Forms Timer does not accept an interval of 0, so a wait of 0 becomes 100 ms.
                if (systemWaitMilliseconds == 0)
                {
                    systemWaitMilliseconds = 100;
                }

                _SystemTimer = new Timer();
                _SystemTimer.Interval = systemWaitMilliseconds;
                ValsaVio.Diagnostics.LOG.DEBUG("[THREADMANAGER] Setting System Timer to: " + systemWaitMilliseconds);
                _SystemTimer.Tick += new EventHandler(_OnSystemThreadTick);
                _SystemTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Private controller for managing communication between queues and the
        /// <see cref="Thread"/> things are being operated on.
        /// </summary>
        class ThreadManagerQueueController : ZZQueue.IQueueController
        {
            private Timer _UITimer;
            private Control _UIControl;

            /// <summary>
            /// The owning control of the UIThread
            /// </summary>
            public Control UIControl
            {
                get { return _UIControl; }
                set { _UIControl = value; }
            }

            /// <summary>
            /// Called when the message queue indiciates it has elements that need processing.
            /// </summary>
            /// <param name="sender">The caller.</param>
            public void RequestProcess(ZZQueue sender)
            {
                // Events are null before Start, so requests made then are ignored. A sender that
                // is neither queue is also ignored.
                if (sender == UIProcessQueue && UIEvent != null)
                {
                    UIEvent.Set();
                }
                else if (sender == SystemProcessQueue && SystemEvent != null)
                {
                    SystemEvent.Set();
                }
            }

            /// <summary>
            /// Called when the timer for a UI Thread cycle elapses.
            /// </summary>
            /// <param name="sender">The caller.</param>
            /// <param name="e">The arguments.</param>
            private void _OnUIThreadTick(object sender, EventArgs e)
            {
                if (UIEvent != null)
                {
                    UIEvent.Set();
                }
            }

            public void SetUITimer(int ms)
            {
                if (_Enabled)
                {
                    if (_UITimer != null)
                    {
                        _UITimer.Enabled = false;
                        _UITimer = null;
                    }

                    // Same rule as the system timer: a wait of 0 becomes 100 ms.
                    if(ms == 0)
                    {
                        ms = 100;
                    }

                    _UITimer = new Timer();
                    _UITimer.Interval = ms;
                    ValsaVio.Diagnostics.LOG.DEBUG("[THREADMANAGER] Setting UI Timer to: " + ms);
                    _UITimer.Tick += new EventHandler(_OnUIThreadTick);
                    _UITimer.Enabled = true;
                }
            }
        }

        internal static void _CheckConfig()
        {
            _ThreadManagerRoot = ClientStore._Root.OpenKey(_THREAD_MANAGER_PATH_).GetNonVolatileReference();
            // Defaults are written only for keys that don't exist yet. Stored values are left
            // unchanged.
            IStorageProvider uiInterval = _ThreadManagerRoot.FindKey(_TM_UITHREAD_INTERVAL_);
            IStorageProvider bgInterval = _ThreadManagerRoot.FindKey(_TM_SYSTHREAD_INTERVAL_);

            if(uiInterval == null)
            {
                uiInterval = _ThreadManagerRoot.OpenKey(_TM_UITHREAD_INTERVAL_);
                uiInterval.Value = _TM_UITHREAD_INTERVAL_DEAULT_;
            }

            if (bgInterval == null)
            {
                bgInterval = _ThreadManagerRoot.OpenKey(_TM_SYSTHREAD_INTERVAL_);
                bgInterval.Value = _TM_SYSTHREAD_INTERVAL_DEFAULT;
            }
        }
    }
}
