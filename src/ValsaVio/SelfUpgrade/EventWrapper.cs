/*
 * Wraps Windows CE named events from coredll.dll: the constructor creates or opens an event by
 * name, and Set and Wait let two processes pass signals through it. Static helpers expose the raw
 * calls, with set, reset and pulse all going through EventModify with different flag values.
 */
using System;
using System.Runtime.InteropServices;
namespace ValsaVio.SelfUpgrade
{  
		public class EventWrapper
		{
			#region DLL Imports
			private const string EventDll = "coredll.dll";

			#region Win32 API
			public enum APIConstants : uint
			{				
				WAIT_OBJECT_0 = 0,
				WAIT_ABANDONED = 128,
				WAIT_ABANDONED_0 = 128,				
				WAIT_FAILED = 0xFFFFFFFF,
				INFINITE = 0xFFFFFFFF
				
			};

			private enum EventFlags
			{
				EVENT_PULSE = 1,
				EVENT_RESET = 2,
				EVENT_SET = 3
			}
			#endregion Win32 API

			[DllImport(EventDll, EntryPoint = "WaitForSingleObject", SetLastError = true)]
			private static extern int CEWaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

			[DllImport(EventDll, EntryPoint = "EventModify", SetLastError = true)]
			 private static extern int CEEventModify(IntPtr hEvent, uint function);

			
			[DllImport(EventDll, EntryPoint = "CreateEvent", SetLastError = true)]
			private static extern IntPtr CECreateEvent(IntPtr lpEventAttributes, 
				Int32 bManualReset, 
				Int32 bInitialState,
				String lpName);
				
			#endregion DLLImports

			public EventWrapper(bool manualReset, bool initialState, string name)
			{
				// CreateEvent with a name that already exists returns a handle to the existing
				// event, so two processes reach the same object by sharing the name.
				_handle = CreateEvent(manualReset, initialState, name);
			}

			private IntPtr _handle;		

			public void Set()
			{
				SetEvent(_handle);
			}

			public bool Wait(uint timeoutMS)
			{
				// Only WAIT_OBJECT_0 counts as signaled, so a timeout, an abandoned wait or
				// WAIT_FAILED all give false.
				return APIConstants.WAIT_OBJECT_0 == (APIConstants)WaitForSingleObject(_handle, timeoutMS);
			}

			public static IntPtr CreateEvent(bool bManualReset, bool bInitialState, string lpName)
			{
				return CECreateEvent(IntPtr.Zero,
					Convert.ToInt32(bManualReset), 
					Convert.ToInt32(bInitialState), 
					lpName);				
			}
				
			public static bool SetEvent(IntPtr hEvent)
			{
				// EventModify returns nonzero on success, and Convert.ToBoolean maps that to true.
				return Convert.ToBoolean(CEEventModify(hEvent, (uint)EventFlags.EVENT_SET));				
			}

			public static bool ResetEvent(IntPtr hEvent)
			{
				return Convert.ToBoolean(CEEventModify(hEvent, (uint)EventFlags.EVENT_RESET));			
			}
		
			public static bool PulseEvent(IntPtr hEvent)
			{
				return Convert.ToBoolean(CEEventModify(hEvent, (uint)EventFlags.EVENT_PULSE));			
			}

			public static int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
			{
				return CEWaitForSingleObject(hHandle, dwMilliseconds);
			}
}
}
