/*
 * Wraps a native event object from coredll.dll: the constructor creates it, Set signals it, Wait
 * blocks on it, and Close, Dispose or the finalizer closes the handle through
 * NativeMethods.CloseHandle. A zero handle marks the instance as closed, so Set and Wait throw
 * ObjectDisposedException afterwards, and also when CreateEvent returned no handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ValsaVio.Client
{
  
	public sealed class EventWrapper : IDisposable
	{
		private const string EventDll = "coredll.dll";

		public EventWrapper( bool manualReset, bool initialState, string name) 
		{
			// The bool flags reach the native call as 0 or 1.
			_handle = _CreateEvent(IntPtr.Zero, Convert.ToInt32(manualReset), Convert.ToInt32(initialState), name);
		}
		[DllImport(EventDll, EntryPoint = "WaitForSingleObject", SetLastError = true)]
		static extern int _WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
		[DllImport(EventDll, EntryPoint = "EventModify", SetLastError = true)]
		static extern int _EventModify(IntPtr hEvent, uint function);
		[DllImport(EventDll, EntryPoint = "CreateEvent", SetLastError = true)]
		private static extern IntPtr _CreateEvent( IntPtr lpEventAttributes, int bManualReset, int bInitialState, string lpName);

 
		/// <summary>
		/// Closes the handle if Dispose was never called.
		/// </summary>
		~EventWrapper() 
		{
			_Dispose(false);
		}
		private enum EventFlags : int
		{
			EVENT_PULSE = 1,
			EVENT_RESET = 2,
			EVENT_SET = 3,
		}

		public void Close()
		{
			((IDisposable)this).Dispose();
		}
		public bool Set()
		{
			_ThrowOnDisposed();
			// A nonzero native result maps to true.
			return Convert.ToBoolean(_EventModify(_handle, (uint)EventFlags.EVENT_SET));
			
		}
		public bool Wait(int millisecondsTimeout)
		{
			_ThrowOnDisposed();
			int ret = _WaitForSingleObject(_handle, millisecondsTimeout);
			// True only when the wait returns 0, the signalled result; a timeout or failure gives
			// false.
			return (0 == ret);
		}
		public bool Wait(TimeSpan timeout)
		{
			// Fractions of a millisecond are cut off, so 1.5 ms waits 1 ms.
			return Wait((int)timeout.TotalMilliseconds);
		}
		/// <summary>
		/// Returns the native wait code unchanged, for handles this class does not own.
		/// </summary>
		public static int WaitForSingleObject(IntPtr handle, int dwMilliseconds)
		{
			return _WaitForSingleObject(handle, dwMilliseconds);
		}
		void IDisposable.Dispose()
		{
			_Dispose(true);
			// The handle is already closed, so the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}
		private void _Dispose(bool disposeManaged)
		{
			if(IntPtr.Zero != _handle)
			{
				if(disposeManaged)
				{
					//close and dispose managed resources.
				}	
				NativeMethods.CloseHandle(_handle);
			    // Zeroing the handle makes later Dispose calls no-ops.
			    _handle = IntPtr.Zero;

			}
		}
		private void _ThrowOnDisposed()
		{
			if(IntPtr.Zero == _handle )
				throw new ObjectDisposedException(this.GetType().FullName);
		}

		private IntPtr _handle;
			
	}
    
}
