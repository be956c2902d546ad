/*
 * Test-side implementation of IClientTestAPI and IEventSource over the main form. Key injection
 * and screenshots touch the UI. Calls from other threads therefore take _invokeLock, pass
 * arguments and results through shared fields, and marshal onto the constructing thread with
 * Form.Invoke. Fired events are queued and a wakeup event is set. A background thread, created on
 * the first fire while none exists, dequeues events and hands each to a copy of the sinks
 * registered under its name. Stop sets a terminate flag and wakes that thread.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System .

    Runtime .

    CompilerServices;
using GARREREN.LORRILIO.PocketPiccolo;
using ValsaVio.Client;
using ValsaVio.Diagnostics;
using ValsaVio.Repository;

namespace ValsaVio.Test.Client {
    sealed class ClientTestAPI : IClientTestAPI, IEventSource {
        /// <summary>
        /// One queued event: its name and the argument array given to sinks.
        /// </summary>
        private sealed class FiredEvent {
            internal readonly string Name;
            internal readonly Object[] Args;

            internal FiredEvent(string eventName, Object[] args) {
                this.Name = eventName;
                this.Args = args;
            }
        }

        /// <summary>
        /// Returned from RegisterEvent as the handle and passed back to the sink with every
        /// delivery, pairing the sink with its event name.
        /// </summary>
        private sealed class EventSinkContainer {
            internal readonly IEventSink Sink;
            internal readonly string EventName;

            internal EventSinkContainer(IEventSink sync, string name) {
                this.Sink = sync;
                this.EventName = name;
            }

        }

        private delegate System.Drawing.Image GetScreenshotDelegate();

        /// <summary>
        /// Longest single wait of the event thread; after 2000 ms it re-checks the queue and
        /// _terminate even without a wakeup.
        /// </summary>
        private readonly TimeSpan _THREAD_TIMEOUT = TimeSpan.FromMilliseconds(2000);

        private delegate void _PressKeyHandler();

        /// <summary>
        /// Enqueue and Dequeue take a lock on the queue itself.
        /// </summary>
        private readonly Queue _eventsQueue;

        /// <summary>
        /// Maps an event name to an ArrayList of EventSinkContainer handles; reads and writes lock
        /// the table itself.
        /// </summary>
        private readonly Hashtable _eventSinks;

        /// <summary>
        /// Carries the key to the UI thread during InjectKey and is cleared afterwards; _invokeLock
        /// serializes injections and screenshots so these shared slots are not overwritten
        /// mid-call.
        /// </summary>
        private Object _invokeArgs;
        private readonly Object _invokeLock;

        private readonly ValsaVioForm _mainForm;

        private Thread _processEventsThread;

        private readonly Object _processThreadLock;

        private bool _terminate;

        private readonly Thread _uiThread;

        private readonly EventWrapper _wakeupEvent;

        /// <summary>
        /// Holds the bitmap made on the UI thread until GetScreenshot returns it while still
        /// holding _invokeLock.
        /// </summary>
        private object returnObj;

        internal ClientTestAPI(ValsaVioForm mainForm) {
            Debug.Assert(null != mainForm);

            _mainForm = mainForm;

            _eventSinks = new Hashtable();
            _eventsQueue = new Queue();

            // The constructing thread is taken as the UI thread; TestFacility creates this object
            // from the form's Load handler, which runs on that thread.
            _uiThread = Thread.CurrentThread;
            _invokeLock = new Object();
            _processThreadLock = new Object();
            _wakeupEvent = new EventWrapper(true, false, null);

            // Every later activation of the form is reported to sinks as "FormActivated".
            _mainForm.Activated += new EventHandler(_MainForm_Activated);
        }

        #region IClientTestAPI members

        string IClientTestAPI.TileName {
            get { return _mainForm.ValsaVioControl.ActiveTileName; }
        }

        string IClientTestAPI.GetCurrentTileId() {
            return _mainForm.ValsaVioControl.ActiveTileName;
        }
        string IClientTestAPI.GetTileList() {
            // Reads the /user/TileList store key; a value that is not a string yields null.
            IStorageProvider tileList = ClientStore.Store._Root.OpenKey("/user/TileList");
            return tileList.Value as string;
        }

        void IClientTestAPI.InjectKey(ClientKey key) {
            lock (_invokeLock) {
                _invokeArgs = key;
                if (_InvokeRequired) {
                    Debug.Assert(null != _mainForm);
                    // Form.Invoke blocks until HandleEvent_InjectKey has run on the UI thread, so
                    // _invokeArgs is still set while it is read and is cleared only afterwards.
                    _mainForm.Invoke(new EventHandler(HandleEvent_InjectKey));
                }
                else {
                    _InjectKeyBody();
                }
                _invokeArgs = null;
            }
        }

        void IClientTestAPI.GoToZoomSpace() {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Gets the screen shot of the current application window.
        /// </summary>
        Image IClientTestAPI.GetScreenshot() {
            lock (_invokeLock) {
                if (_InvokeRequired) {
                    _mainForm.Invoke(new EventHandler(HandleEvent_GetScreenshot));
                    // Invoke has returned, so HandleEvent_GetScreenshot has already stored the
                    // bitmap in returnObj.
                    return (Image)returnObj;
                }
                else {
                    return _GetScreenshotBody();
                }
            }
        }

        #endregion

        #region IEventSource Members

        void IEventSource.FireEvent(string eventName, Object[] args) {
            // Null or empty names throw; null args become an empty array, so sinks always receive
            // an array.
            if (null == eventName || 0 == eventName.Length)
                throw new ArgumentException("eventName");

            if (null == args)
                args = new Object[0];

            _FireEvent(eventName, args);
        }

        string[] IEventSource.GetEventList() {
            // Returns each name that has a sink list in the table, copied under the lock.
            ArrayList names = new ArrayList();
            lock (_eventSinks) {
                IDictionaryEnumerator keyEnumerator = _eventSinks.GetEnumerator();
                while (keyEnumerator.MoveNext()) {
                    DictionaryEntry entry = keyEnumerator.Entry;
                    names.Add(entry.Key);
                }
            }
            return (string[])names.ToArray(typeof(string));
        }

        void IEventSource.Stop() {
            // The flag is set before the wakeup so the woken thread sees it and leaves its loop;
            // if no thread was started, only the flag changes.
            _terminate = true;
            _wakeupEvent.Set();
        }

        object IEventSource.RegisterEvent(string eventName, IEventSink sink) {
            EventSinkContainer handle;
            lock (_eventSinks) {
                // Several sinks may register for one name. Registering the same sink twice gives
                // two handles and two deliveries per event.
                ArrayList sinks = _eventSinks[eventName] as ArrayList;
                if (null == sinks) {
                    sinks = new ArrayList();
                    _eventSinks[eventName] = sinks;
                }

                handle = new EventSinkContainer(sink, eventName);
                sinks.Add(handle);
            }
            return handle;
        }

        void IEventSource.UnregisterEvent(object handle) {
        }

        #endregion

        private bool _InvokeRequired {
            // True on any thread other than the one that constructed this object.
            get { return (!object.ReferenceEquals(_uiThread, Thread.CurrentThread)); }
        }

        private Bitmap _GetScreenshotBody() {
            PCanvas imageSrc = _mainForm.ValsaVioControl;

            // Renders the canvas camera at the control's current width and height and copies the
            // result into a new Bitmap.
            return new Bitmap(imageSrc.Camera.ToImage(imageSrc.Width, imageSrc.Height));
        }

        private void _InjectKeyBody() {
            ClientKey key = (ClientKey)_invokeArgs;
            // Color1..Color9 and Color0 map to number keys D1..D9 and D0, directions to the arrow
            // keys and Select to Enter; any other value stays Keys.None.
            Keys winKey = Keys.None;
            switch (key) {
                case ClientKey.Color1: {
                        winKey = Keys.D1;
                    }
                    break;

                case ClientKey.Color2: {
                        winKey = Keys.D2;
                    }
                    break;

                case ClientKey.Color3: {
                        winKey = Keys.D3;
                    }
                    break;

                case ClientKey.Color4: {
                        winKey = Keys.D4;
                    }
                    break;

                case ClientKey.Color5: {
                        winKey = Keys.D5;
                    }
                    break;

                case ClientKey.Color6: {
                        winKey = Keys.D6;
                    }
                    break;

                case ClientKey.Color7: {
                        winKey = Keys.D7;
                    }
                    break;

                case ClientKey.Color8: {
                        winKey = Keys.D8;
                    }
                    break;

                case ClientKey.Color9: {
                        winKey = Keys.D9;
                    }
                    break;

                case ClientKey.Color0: {
                        winKey = Keys.D0;
                    }
                    break;

                case ClientKey.Up: {
                        winKey = Keys.Up;
                    }
                    break;

                case ClientKey.Down: {
                        winKey = Keys.Down;
                    }
                    break;

                case ClientKey.Left: {
                        winKey = Keys.Left;
                    }
                    break;

                case ClientKey.Right: {
                        winKey = Keys.Right;
                    }
                    break;

                case ClientKey.Select: {
                        winKey = Keys.Enter;
                    }
                    break;
            }


            if (winKey == Keys.None) {
                LOG.INFO("InjectKeyBody: unrecognized key: " + key);
                LOG.WARN(null, "InjectKeyBody: unrecognized key: " + key);
            }

            // Keys.None is still passed on after the two log lines.
            _mainForm.ValsaVioControl.ProcessKey(winKey);
        }

        private void _FireEvent(string eventName) {
            // Events without arguments are fired with an empty array.
            _FireEvent(eventName, new object[0]);
        }

        private void _FireEvent(string eventName, object[] args) {
            Debug.Assert(null != eventName);
            Debug.Assert(0 < eventName.Length);
            Debug.Assert(null != args);

            lock (_eventsQueue) {
                _eventsQueue.Enqueue(new FiredEvent(eventName, args));
            }
            // The wakeup is set after the item is queued, so a thread woken by it finds the event.
            _wakeupEvent.Set();

            // The processing thread is created on the first fired event and reused afterwards.
            if (null == _processEventsThread) {
                lock (_processThreadLock) {
                    _processEventsThread = new Thread(new ThreadStart(_ProcessEvents));
                    _processEventsThread.Start();
                }
            }
        }

        #region event handlers

        private void _MainForm_Activated(object sender, EventArgs e) {
            _FireEvent("FormActivated");
        }

        #endregion

        private void _ProcessEvents() {
            while (!_terminate) {
                // Waits only while the queue is empty; a timed-out wait loops back to re-check
                // _terminate.
                if (0 == _eventsQueue.Count)
                    _wakeupEvent.Wait(_THREAD_TIMEOUT);
                while (0 < _eventsQueue.Count) {
                    FiredEvent fired;
                    lock (_eventsQueue) {
                        fired = (FiredEvent)_eventsQueue.Dequeue();
                    }

                    ArrayList sinks = null;
                    lock (_eventSinks) {
                        Debug.Assert(null != fired);

                        ArrayList list = _eventSinks[fired.Name] as ArrayList;
                        if (null != list)
                            sinks = new ArrayList(list);
                    }

                    if (null != sinks) {
                        foreach (EventSinkContainer handle in sinks)
                            handle.Sink.ProcessEvent(handle, fired.Name, fired.Args);
                    }

                    // Between deliveries the thread waits on the wakeup event again, for at most
                    // 2000 ms, then leaves if Stop has been called.
                    _wakeupEvent.Wait(_THREAD_TIMEOUT);
                    if (_terminate) {
                        break;
                    }
                }
            }
        }


        private void _PressKey() {
        }

        #region Test Handlers

        /// <summary>
        /// Runs on the UI thread through Form.Invoke from InjectKey and reads the key from
        /// _invokeArgs.
        /// </summary>
        public void HandleEvent_InjectKey(object o, EventArgs e) {
            LOG.INFO("HandleEvent_InjectKey");
            _InjectKeyBody();
        }

        public void HandleEvent_GetScreenshot(object o, EventArgs e) {
            LOG.INFO("HandleEvent_GetScreenshot");
            // Runs on the UI thread and leaves the image in returnObj for GetScreenshot.
            returnObj = _GetScreenshotBody();
        }

        #endregion
    }
}
