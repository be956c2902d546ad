/*
 * Wraps the Windows CE kernel event API in coredll.dll. The constructor creates an event and keeps
 * its handle, Set signals it, and Wait blocks on it. Static helpers expose create, set, reset,
 * pulse and wait on raw handles.
 */
#region Using directives
using System;
using System.Runtime.InteropServices;
#endregion

namespace ValsaVio.Client.Network
{

	/// <summary>
	/// Summary description for WaitEventWrapper.
	/// </summary>
	public class WaitEventWrapper
	{
		#region Private Imports

		[DllImport(EventDll, EntryPoint="WaitForSingleObject", SetLastError=true)]
		private static extern int CEWaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

		/// <summary>
		/// Set, reset and pulse all go through this single entry point, selected by an EventFlags
		/// code.
		/// </summary>
		[DllImport(EventDll, EntryPoint="EventModify", SetLastError=true)]
		private static extern int CEEventModify(IntPtr hEvent, uint function);

		[DllImport(EventDll, EntryPoint="CreateEvent", SetLastError=true)]
		private static extern IntPtr CECreateEvent(IntPtr lpEventAttributes, int bManualReset, int bInitialState, string lpName);

		#endregion
        
		#region Private Consts

		private const string EventDll = "coredll.dll";    

		#endregion

		#region Private Fields

		private IntPtr _handle;
		private string _name;
      
		#endregion

		#region Public Enums

		public enum APIConstants : uint
		{
			WAIT_OBJECT_0   = 0x00000000,
			WAIT_ABANDONED  = 0x00000080,
			WAIT_ABANDONED_0 = 0x00000080,
            WAIT_FAILED     = 0xffffffff,
			INFINITE        = 0xFFFFFFFF,
		}

		private enum EventFlags : int
		{
			EVENT_PULSE = 1,
			EVENT_RESET = 2,
			EVENT_SET = 3
		}

		#endregion

		#region Constructors

		public WaitEventWrapper(bool manualReset, bool initialState, string name)
		{
			_handle = CreateEvent(manualReset, initialState, name);
			_name = name;
		}

		#endregion

		#region Public Methods

		public void Set()
		{
			SetEvent(_handle);
		}

		public bool Wait(uint timeoutMS)
		{
			// This returns true only for WAIT_OBJECT_0 (0), meaning the event was signalled. A
			// timeout or WAIT_FAILED yields false, and INFINITE waits without limit.
			return ( (int) 0) == WaitForSingleObject(_handle, timeoutMS);
		}

		public static IntPtr CreateEvent(bool bManualReset, bool bInitialState, string lpName)
		{
			// The booleans become 1 or 0 for the native call, and IntPtr.Zero passes no security
			// attributes.
			return CECreateEvent(IntPtr.Zero, Convert.ToInt32(bManualReset), Convert.ToInt32(bInitialState), lpName);
		}

		public static bool SetEvent(IntPtr hEvent)
		{
			// Any nonzero native result becomes true.
			return Convert.ToBoolean(CEEventModify(hEvent, (uint) EventFlags.EVENT_SET));
		}

		public static bool ResetEvent(IntPtr hEvent)
		{
			return Convert.ToBoolean(CEEventModify(hEvent, (uint) EventFlags.EVENT_RESET));
		}

		public static bool PulseEvent(IntPtr hEvent)
		{
			return Convert.ToBoolean(CEEventModify(hEvent, (uint) EventFlags.EVENT_PULSE));
		}
	
		public static int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
		{
			return (int) CEWaitForSingleObject(hHandle, dwMilliseconds);
		}
		#endregion
	}


}
