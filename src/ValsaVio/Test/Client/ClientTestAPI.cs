using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using GARREREN.LORRILIO.PocketPiccolo;
using ValsaVio.Client;
using ValsaVio.Diagnostics;


namespace ValsaVio.Test.Client
{
	///////////////////////////////////////////////////////////////////////////
	/// class ClientTestAPI
	///////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// The test proxy class. It implements the IClientTestAPI, so all of its 
	/// interface methods may be invoked remotely.
	/// </summary>
	internal sealed class ClientTestAPI : IClientTestAPI, IEventSource
	{
		/// <summary>
		/// Upper bound on each wait in _ProcessEvents; after every delivered event the thread
		/// pauses up to 2000 ms unless _wakeupEvent is set sooner.
		/// </summary>
		private readonly TimeSpan _THREAD_TIMEOUT = TimeSpan.FromMilliseconds(2000);

		// members for event handling
		private readonly Queue _eventsQueue;
		private readonly Hashtable _eventSinks;

		/// <summary>
		/// Argument handed from the calling thread to the UI-thread body. Only meaningful while
		/// _invokeLock is held.
		/// </summary>
		private object _invokeArgs;
		private readonly object _invokeLock;
		private readonly ValsaVioForm _mainForm;
		private Thread _processEventsThread;
		private readonly Object _processThreadLock;
		private bool _terminate;
		private readonly Thread _uiThread;
		private readonly EventWrapper _wakeupEvent;


		/// <summary>
		/// Result handed back from a UI-thread handler to the thread that called Invoke. It is
		/// written inside Invoke and read afterwards under _invokeLock, so two callers cannot swap
		/// results.
		/// </summary>
		private object returnObj;

		///////////////////////////////////////////////////////////////////////
		/// class FiredEvent
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// A helper class to hold all of the state for a fired event, so that 
		/// multiple threads can coordinate (to get the job done)
		/// </summary>
		private sealed class FiredEvent
		{
			internal readonly string Name;
			internal readonly object[] Args;

			internal FiredEvent(string eventName, object[] args)
			{
				Name = eventName;
				Args = args;
			}
		}

		///////////////////////////////////////////////////////////////////////
		/// class EventSinkContainer
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Container to hold the Event<->Sink
		/// </summary>
		private sealed class EventSinkContainer
		{
			internal readonly IEventSink Sink;
			internal readonly string EventName;

			internal EventSinkContainer(IEventSink sync, string name)
			{
				Sink = sync;
				EventName = name;
			}
		}

		#region constructor
		///////////////////////////////////////////////////////////////////////
		/// constructor
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Constructor... it needs a reference to the root form to work
		/// </summary>
		/// <param name="mainForm">The root form (of the application)</param>
		internal ClientTestAPI(ValsaVioForm mainForm)
		{
			// initialize the members
			Debug.Assert(!Object.ReferenceEquals(null, mainForm));
			_mainForm = mainForm;
			_eventSinks = new Hashtable();
			_eventsQueue = new Queue();
			// The constructor must run on the UI thread, because _InvokeRequired compares every
			// later caller against this thread.
			_uiThread = Thread.CurrentThread;
			_invokeLock = new object();
			_processThreadLock = new Object();
			_wakeupEvent = new EventWrapper(true, false, null);

			// Every activation of the main form is queued as a "FormActivated" event for
			// registered sinks.
			_mainForm.Activated += new EventHandler(_MainForm_Activated);
		}
		#endregion // constructor

		#region properties
		///////////////////////////////////////////////////////////////////////
		/// TileName
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets the name of the currently visible tile
		/// </summary>
		/// <value name="TileName">The name of the currently visible tile</value>
		string IClientTestAPI.TileName
		{
			get { return _mainForm.ValsaVioControl.ActiveTileName; }
		}

		///////////////////////////////////////////////////////////////////////
		/// ViewName
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets the name of the currently visible view
		/// </summary>
		/// <value name="ViewName">The name of the currently visible view</value>
		string IClientTestAPI.ViewName
		{
			get { return _mainForm.ValsaVioControl.ActiveViewName; }
		}
		#endregion // properties

		#region IClientTestAPI Members
		///////////////////////////////////////////////////////////////////////
		/// GetCurrentTileId()
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets the TileID of the currently visible tile
		/// </summary>
		string IClientTestAPI.GetCurrentTileId()
		{
			return _mainForm.ValsaVioControl.ActiveTileName;
		}

		///////////////////////////////////////////////////////////////////////
		/// GetTileList  
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets the combined list of sources that can be visible in tiles
		/// (can't be an array since we want to be able to marshal this object)
		/// </summary>
		/// <returns>A list of TileID's separated by '|'</returns>
		string IClientTestAPI.GetTileList()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Each id is followed by '|', trailing one included: ids "a" and "b" give "a|b|". No
			// ids give "".
			string[] sources = TileListMapping.GetTileIds();
			foreach (string s in sources)
			{
				sb.Append(s);
				sb.Append("|");
			}
			return sb.ToString();
		}

		///////////////////////////////////////////////////////////////////////
		/// InjectKey
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Generates a keypress on the next UI message loop iteration
		/// </summary>
		/// <param name="key">The ClientKey to generate</param>
		void IClientTestAPI.InjectKey(ClientKey key)
		{
			// Serializes callers because _invokeArgs is a single shared field. Invoke is
			// synchronous, so the body has finished with it before it is cleared below.
			lock (_invokeLock)
			{
				_invokeArgs = key;
				if (_InvokeRequired)
				{
					Debug.Assert(!Object.ReferenceEquals(null, _mainForm));
					_mainForm.Invoke(new EventHandler(HandleEvent_InjectKey));
				}
				else
					_InjectKeyBody();
				_invokeArgs = null;
			}
		}

		///////////////////////////////////////////////////////////////////////
		/// GoToZoomSpace
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Tells the UI to get back to the root zoomspace tile
		/// </summary>
		void IClientTestAPI.GoToZoomSpace()
		{
			lock (_invokeLock)
			{
				if (_InvokeRequired)
					returnObj = _mainForm.Invoke(new EventHandler(HandleEvent_GoToZoomSpace));
				else
					_GoToZoomSpaceBody();
			}
		}

		///////////////////////////////////////////////////////////////////////
		/// GetScreenshot
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Captures the UI and returns an image
		/// </summary>
		/// <returns>An image of the UI</returns>
		System.Drawing.Image IClientTestAPI.GetScreenshot()
		{
			lock (_invokeLock)
			{
				if (_InvokeRequired)
				{
					_mainForm.Invoke(new EventHandler(HandleEvent_GetScreenshot));
					// HandleEvent_GetScreenshot stored the bitmap in returnObj on the UI thread
					// before Invoke returned.
					return (System.Drawing.Image)returnObj;
				}
				
				return _GetScreenshotBody();
			}
		}
		#endregion

		// data for invokes
		///////////////////////////////////////////////////////////////////////
		/// private _InvokeRequired
		///////////////////////////////////////////////////////////////////////
		/// <value name="_InvokeRequired">
		///   True = something needs an invoke
		///   False = we're already in the UI thread
		/// </value>
		private bool _InvokeRequired
		{
			// Compares Thread objects by reference against the thread captured in the constructor.
			get { return !Object.ReferenceEquals(_uiThread, Thread.CurrentThread); }
		}

		///////////////////////////////////////////////////////////////////////
		/// private _GetScreenshotBody
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Body for the GetScreenshot method
		/// </summary>
		/// <returns>An Image!</returns>
		private Bitmap _GetScreenshotBody()
		{
			PCanvas canvas = _mainForm.ValsaVioControl;

			// Renders what the camera sees at the canvas's current pixel size.
			System.Drawing.Image image = canvas.Camera.ToImage(canvas.Width, canvas.Height);

			// The result is a new Bitmap built from the rendered image, matching the declared
			// return type.
			return new Bitmap(image);
		}

		///////////////////////////////////////////////////////////////////////
		/// private _GoToZoomSpaceBody
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Body for the GoToZoomSpace method
		/// </summary>
		private void _GoToZoomSpaceBody()
		{
			_mainForm.ValsaVioControl.PopToZoomSpaceView();
		}

		///////////////////////////////////////////////////////////////////////
		/// private _InjectKeyBody
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Body for the InjectKey method
		/// </summary>
		private void _InjectKeyBody()
		{
			ClientKey key = (ClientKey)_invokeArgs;
			// Starts at 0 so a ClientKey with no case below leaves it 0.
			Keys k = 0;
			switch (key)
			{
				case ClientKey.KEYPAD_UPPER_LEFT:
					k = Keys.D1;
					break;
				case ClientKey.KEYPAD_UPPER_MIDDLE:
					k = Keys.D2;
					break;
				case ClientKey.KEYPAD_UPPER_RIGHT:
					k = Keys.D3;
					break;
				case ClientKey.KEYPAD_LEFT:
					k = Keys.D4;
					break;
				case ClientKey.KEYPAD_CENTER:
					k = Keys.D5;
					break;
				case ClientKey.KEYPAD_RIGHT:
					k = Keys.D6;
					break;
				case ClientKey.KEYPAD_LOWER_LEFT:
					k = Keys.D7;
					break;
				case ClientKey.KEYPAD_LOWER_MIDDLE:
					k = Keys.D8;
					break;
				case ClientKey.KEYPAD_LOWER_RIGHT:
					k = Keys.D9;
					break;
				case ClientKey.KEYPAD_ZERO:
					k = Keys.D0;
					break;
				case ClientKey.DPAD_UP:
					k = Keys.Up;
					break;
				case ClientKey.DPAD_DOWN:
					k = Keys.Down;
					break;
				case ClientKey.DPAD_LEFT:
					k = Keys.Left;
					break;
				case ClientKey.DPAD_RIGHT:
					k = Keys.Right;
					break;
				case ClientKey.DPAD_ACTION:
					k = Keys.Enter;
					break;
			}

			// An unmapped key is logged, then still passed to InjectKeyPress as 0.
			if (k == 0)
			{
				LOG.INFO("InjectKeyBody: unrecognized key: " + key);
				LOG.WARN(null, "InjectKeyBody: unrecognized key: " + key);
			}

			_mainForm.ValsaVioControl.InjectKeyPress(k);
		}

		#region handle events
		///////////////////////////////////////////////////////////////////////
		/// private _FireEvent
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Places an event into the fifo queue
		/// </summary>
		/// <param name="eventName">The name of the event to fire</param>
		private void _FireEvent(string eventName)
		{
			// An empty array, never null, satisfies the args assertion in the overload.
			_FireEvent(eventName, new object[0]);
		}

		///////////////////////////////////////////////////////////////////////
		/// private _FireEvent
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Places an event into the fifo queue
		/// </summary>
		/// <param name="eventName">The name of the event to fire</param>
		/// <param name="args">Optional argumnets that have been passed to the event</param>
		private void _FireEvent(string eventName, object[] args)
		{
			Debug.Assert(!Object.ReferenceEquals(null, eventName));
			Debug.Assert(0 < eventName.Length);
			Debug.Assert(!Object.ReferenceEquals(null, args));

			// The queue is filled from the UI thread and from IEventSource.FireEvent callers, and
			// drained on the events thread, so every Enqueue and Dequeue goes through this lock.
			lock (_eventsQueue)
			{
				_eventsQueue.Enqueue(new FiredEvent(eventName, args));
			}

			// Wakes the events thread out of its timed wait so the new event is delivered without
			// waiting out the timeout.
			_wakeupEvent.Set();

			// The events thread is created on the first fired event. Lowest priority keeps
			// delivery behind the UI thread.
			if (Object.ReferenceEquals(null, _processEventsThread) || !_processEventsThread.IsAlive)
			{
				lock (_processThreadLock)
				{
					_processEventsThread = new Thread(new ThreadStart(_ProcessEvents));
					_processEventsThread.Priority = ThreadPriority.Lowest;

					_processEventsThread.Start();
				}
			}
		}

		///////////////////////////////////////////////////////////////////////
		/// private _MainForm_Activated
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Forwards the form activation event
		/// </summary>
		/// <param name="sender">The activated form</param>
		/// <param name="e">The event arguments</param>
		private void _MainForm_Activated(object sender, EventArgs e)
		{
			_FireEvent("FormActivated");
		}

		///////////////////////////////////////////////////////////////////////
		/// private _ProcessEvents
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Called on the events thread, this method processes an event from the 
		/// queue, calling sink delegates
		/// </summary>
		private void _ProcessEvents()
		{
			// Runs until Stop. Each pass drains whatever is queued, then waits for the next
			// wakeup or the timeout.
			while (!_terminate)
			{
				while (0 < _eventsQueue.Count)
				{
					FiredEvent firedEvent;
					lock (_eventsQueue)
					{
						firedEvent = (FiredEvent)_eventsQueue.Dequeue();
					}

					ArrayList sinks = null;
					lock (_eventSinks)
					{
						Debug.Assert(!Object.ReferenceEquals(
							null,
							firedEvent));
						// The sink list is copied under the lock so sinks are called without
						// holding _eventSinks. RegisterEvent can therefore add sinks during
						// delivery without disturbing this loop.
						ArrayList orig = _eventSinks[firedEvent.Name] as ArrayList;
						if (!Object.ReferenceEquals(null, orig))
							sinks = new ArrayList(orig);
					}

					if (!Object.ReferenceEquals(null, sinks))
					{
						// The container passed first is the same object RegisterEvent returned as
						// the handle.
						foreach (EventSinkContainer esc in sinks)
							esc.Sink.ProcessEvent(esc, firedEvent.Name, firedEvent.Args);
					}

					// Stop sets _terminate before signalling, so a thread woken here sees the flag
					// on the next line.
					_wakeupEvent.Wait(_THREAD_TIMEOUT);

					if (_terminate)
					{
						break;
					}
				}

				if (!_terminate)
					_wakeupEvent.Wait(_THREAD_TIMEOUT);
			}
		}
		#endregion // Handling Events

		private delegate void _PressKeyHandler();
		private void _PressKey()
		{
		}

		#region IEventSource Members
		///////////////////////////////////////////////////////////////////////
		/// FireEvent
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Publcily accessible method to fire an event
		/// </summary>
		/// <param name="eventName">
		///   The visible name of the event to fire
		/// </param>
		/// <param name="args">
		///   Optional arguments to pass to the event
		/// </param>
		void IEventSource.FireEvent(string eventName, object[] args)
		{
			// validate args
			if (Object.ReferenceEquals(null, eventName) ||
				0 == eventName.Length)
				throw new ArgumentException("eventName");

			// validate and fix optional args
			if (Object.ReferenceEquals(null, args))
				args = new object[0];

			// do work in private method
			_FireEvent(eventName, args);
		}

		///////////////////////////////////////////////////////////////////////
		/// GetEventList
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a list of events attached to this object
		/// </summary>
		/// <returns>
		///   An array of events
		/// </returns>
		string[] IEventSource.GetEventList()
		{
			ArrayList array = new ArrayList();
			lock (_eventSinks)
			{
				// Keys are the event names passed to RegisterEvent. Hashtable order is
				// unspecified, so the returned order is too.
				System.Collections.IDictionaryEnumerator dict = _eventSinks.GetEnumerator();
				while (dict.MoveNext())
				{
					System.Collections.DictionaryEntry de = dict.Entry;
					array.Add(de.Key);
				}
			}
			// Every key must be a string, or this conversion throws.
			return (string[])array.ToArray(typeof(string));
		}

		///////////////////////////////////////////////////////////////////////
		/// Stop
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Tells the IEventSource to stop all event processing
		/// </summary>
		void IEventSource.Stop()
		{
			// The flag is set before the event is signalled so the woken thread observes it.
			_terminate = true;
			_wakeupEvent.Set();
		}

		///////////////////////////////////////////////////////////////////////
		/// RegisterEvent
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Registers an attaches to all events from a specific IEventSource
		/// </summary>
		/// <param name="eventName">The event name</param>
		/// <param name="sink">The sink attached to the event</param>
		/// <returns>A generic handle</returns>
		object IEventSource.RegisterEvent(
			string eventName,
			IEventSink sink)
		{
			EventSinkContainer esc = null;
			lock (_eventSinks)
			{
				// The first registration for a name creates its list. Registering the same sink
				// twice adds two containers, and the sink then receives each event twice.
				ArrayList sinks = _eventSinks[eventName] as ArrayList;
				if (Object.ReferenceEquals(null, sinks))
				{
					sinks = new ArrayList();
					_eventSinks[eventName] = sinks;
				}

				esc = new EventSinkContainer(sink, eventName);
				sinks.Add(esc);
			}

			// Each call returns a new container, so handles are distinct even for the same sink
			// and name.
			return esc;
		}

		///////////////////////////////////////////////////////////////////////
		/// UnregisterEvent
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Not currently implemented
		/// </summary>
		/// <param name="handle">
		///   A handle, originally obtained via RegisterEvent
		/// </param>
		void IEventSource.UnregisterEvent(object handle)
		{
		}
		#endregion // IEventSource Members

		#region event handlers
		///////////////////////////////////////////////////////////////////////
		/// public HandleEvent_InjectKey
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Handles "invoke" calls that request an event be injected into the system
		/// </summary>
		/// <param name="o">The sender</param>
		/// <param name="e">The event arguments</param>
		public void HandleEvent_InjectKey(object o, EventArgs e)
		{
			LOG.INFO("HandleEvent_InjectKey");

			// Runs on the UI thread through Invoke and reads _invokeArgs, which InjectKey set
			// while holding _invokeLock.
			_InjectKeyBody();
		}

		///////////////////////////////////////////////////////////////////////
		/// public HandleEvent_GetScreenshot
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Handles "invoke" calls that request a screenshot
		/// </summary>
		/// <param name="o">The sender</param>
		/// <param name="e">The event arguments</param>
		public void HandleEvent_GetScreenshot(object o, EventArgs e)
		{
			LOG.INFO("HandleEvent_GetScreenshot");

			// Stored for GetScreenshot, which is blocked in Invoke and reads it once this returns.
			returnObj = _GetScreenshotBody();
		}

		///////////////////////////////////////////////////////////////////////
		/// public HandleEvent_GoToZoomSpace
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Handles "invoke" calls that request us go back to the root tile
		/// </summary>
		/// <param name="o">The sender</param>
		/// <param name="e">The event arguments</param>
		public void HandleEvent_GoToZoomSpace(object o, EventArgs e)
		{
			LOG.INFO("HandleEvent_GoToZoomSpace");

			_GoToZoomSpaceBody();
		}
		#endregion // Event Handlers
	}
}
