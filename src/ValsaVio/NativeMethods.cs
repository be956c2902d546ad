/*
 * Declares calls into coredll.dll together with the constants and structures they use; the private
 * constructor keeps the class from being instantiated.
 */
using System;
namespace ValsaVio
{
	public sealed class NativeMethods
	{
		private const string ImportDll = "coredll.dll";

		[System.Runtime.InteropServices.DllImport(ImportDll, SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// The wait result meaning the object was signalled; EventWrapper.Wait checks for the same
		/// 0.
		/// </summary>
		public const int WAIT_OBJECT_0= 0;

		public struct BOOLEAN
		{
			public const int FALSE = 0;
			public const int TRUE = 1;
		}
		/// <summary>
		/// Filled by CreateProcess through its out parameter.
		/// </summary>
		public struct PROCESS_INFORMATION
		{
			public IntPtr  hProcess;
			public IntPtr  hThread;
			public uint dwProcessId;
			public uint dwThreadId;
		}

		[System.Runtime.InteropServices.DllImport(ImportDll, SetLastError = true)]
		public static extern bool CreateProcess(string pszImageName, string pszCmdLine, IntPtr psaProcess,
			IntPtr psaThread,  int fInheritHandles,  int fdwCreate, 
			IntPtr pvEnvironment, IntPtr pszCurDir, IntPtr psiStartInfo, 
			out PROCESS_INFORMATION pProcInfo);

		private NativeMethods()
		{}
	}
}
