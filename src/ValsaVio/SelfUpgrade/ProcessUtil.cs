/*
 * Wraps Windows CE process calls from coredll.dll: starting a program and keeping its handle,
 * waiting on a handle or an id, ending a process by id, and finding the running module's path and
 * the CPU architecture. Waits go through EventWrapper.WaitForSingleObject, and GetPid picks its
 * read address from GetCPUArchitecture.
 */
using System;
using System.Runtime.InteropServices;
namespace ValsaVio.SelfUpgrade
{
	public class ProcessUtil
	{

		//- processor architecture
		public enum PROCESSOR_ARCHITECTURE
		{
			PROCESSOR_ARCHITECTURE_INTEL       = 0,
			PROCESSOR_ARCHITECTURE_MIPS       = 1,
			PROCESSOR_ARCHITECTURE_ALPHA       = 2,
			PROCESSOR_ARCHITECTURE_PPC        = 3,
			PROCESSOR_ARCHITECTURE_SHX        = 4,
			PROCESSOR_ARCHITECTURE_ARM        = 5,
			PROCESSOR_ARCHITECTURE_IA64       = 6,
			PROCESSOR_ARCHITECTURE_ALPHA64    = 7,
			PROCESSOR_ARCHITECTURE_UNKNOWN    = 0xFFFF
		};

		#region DLL Imports
		private const string ProcessDll = "coredll.dll";

		
		[DllImport(ProcessDll)]
		private static extern bool CreateProcess( string lpApplicationName, 
			string lpCommandLine, 
			IntPtr lpProcessAttributes, 
			IntPtr lpThreadAttributes, 
			bool bInheritHandles, 
			uint dwCreationFlags, 
			IntPtr lpEnvironment, 
			string lpCurrentDirectory, 
			IntPtr mustbenull, 
			out PROCESS_INFORMATION lpProcessInformation);  


		[DllImport(ProcessDll)]
		private static extern IntPtr  OpenProcess(
			uint dwDesiredAccess,
			bool bInheritHandle,
			uint dwProcessId
			);

		[DllImport(ProcessDll)]
		private static extern bool TerminateProcess(
			IntPtr  hProcess,
			uint uExitCode
			);

		[DllImport(ProcessDll)]
		private static extern int GetCurrentProcessId();
		
		#endregion DLLImports
	
		[StructLayout(LayoutKind.Sequential)]
		public struct SECURITY_ATTRIBUTES
		{
			public int length; 
			public IntPtr lpSecurityDescriptor;
			public bool bInheritHandle;
		}

		/// <summary>
		/// Fields follow the native PROCESS_INFORMATION order and are filled by CreateProcess
		/// through the out parameter.
		/// </summary>
		public struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread; 
			public uint  dwProcessId;
			public uint dwThreadId; 
		}

		/// <summary>
		/// Access rights for OpenProcess: SYNCHRONIZE is enough to wait on the handle, and
		/// PROCESS_TERMINATE is enough to end the process.
		/// </summary>
		const int SYNCHRONIZE = 0x00100000;   
		const int PROCESS_TERMINATE = 0x00000001;

		const int SH_CURPROC = 2;

		/// <summary>
		/// Starts the program with no inherited handles, no creation flags, the default environment
		/// and a null current directory. hProc gets the new process handle on success and
		/// IntPtr.Zero on failure, matching the returned bool, and the thread handle in pinfo is
		/// not passed back.
		/// </summary>
		public static bool Run(string process, string args, out IntPtr hProc)
		{
			PROCESS_INFORMATION pinfo = new PROCESS_INFORMATION();

			bool retVal 
				= CreateProcess(process, args, 
				IntPtr.Zero, IntPtr.Zero, 
				false, 0, IntPtr.Zero,
				null, 
				IntPtr.Zero, 
				out pinfo);

			if(retVal)
				hProc = pinfo.hProcess;
			else
				hProc = IntPtr.Zero;

			return retVal;
		}


		[DllImport("coredll.dll", SetLastError=true)]
		static extern uint GetModuleFileName([In]IntPtr hModule, [Out]System.Text.StringBuilder lpFilename, [In] int nSize);

		public static string ProcessModulePath()
		{
			// Passing a null module asks for the path of the current process's executable, and a
			// zero return, meaning failure, gives null.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(260);
			
			if(GetModuleFileName(IntPtr.Zero, sb, sb.Capacity) == 0)
				return null;

			return sb.ToString();			
		}
		
		const uint SYSHANDLE_OFFSET = 0x04;
		const uint PUserKDataARM = 0xFFFFE400;
		const uint PUserKDataX86 = 0x00005800;

		public static bool WaitForProcess(IntPtr hProc, uint timeoutMS)
		{
			if(hProc != IntPtr.Zero)
			{
				UpgradeLog.WriteLine("WaitForProcess: Waiting...");
			
				uint retVal = (uint)EventWrapper.WaitForSingleObject(hProc, timeoutMS);
				// True only when the process ended within the timeout, so a timeout or a failed
				// wait gives false.
				return EventWrapper.APIConstants.WAIT_OBJECT_0 == (EventWrapper.APIConstants)retVal;
			}
			else
			{
				UpgradeLog.WriteLine("Warning: Invalid process handle");
				return false;
			}					
		}

		public static bool WaitForPid(uint pid, uint timeoutMS)
		{
			// If OpenProcess fails the handle is IntPtr.Zero, which WaitForProcess logs and
			// answers with false.
			IntPtr hProc = ProcessUtil.OpenProcess(SYNCHRONIZE, false, pid);		
			return ProcessUtil.WaitForProcess(hProc, timeoutMS);
		}


		public static void KillPid(uint pid)		
				{
			// Nothing happens when the process can't be opened; otherwise it is ended with exit
			// code 0, and the call's result is discarded.
			IntPtr hProc = OpenProcess((uint)PROCESS_TERMINATE, false, pid); 
			if(hProc != IntPtr.Zero)
				TerminateProcess(hProc, (uint)0);
		}
		public static uint GetPid()	
		{
			// Example: on ARM the read address is 0xFFFFE400 + 0x04 plus an offset of SH_CURPROC *
			// 4 = 8, and every other architecture uses the 0x00005800 base.
			uint PUserKDataBase = (GetCPUArchitecture() == PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_ARM) ? 
				PUserKDataARM : PUserKDataX86;
			IntPtr slotAddress = new IntPtr((int)(PUserKDataBase + SYSHANDLE_OFFSET));
			// The 32-bit value found there is logged and returned as the process id, reinterpreted
			// as unsigned.
			int pid =  Marshal.ReadInt32(slotAddress, (int)(SH_CURPROC * 4)); 
			UpgradeLog.WriteLine("GetPid: value="  + pid);
			return (uint)pid;			               
		 
		}			

		#region architecture
		[StructLayout(LayoutKind.Sequential)]
		public struct SYSTEM_INFO
		{
			public ushort wProcessorArchitecture;
			public ushort wReserved;
			public uint dwPageSize;
			public Int32 lpMinimumApplicationAddress;
			public Int32 lpMaximumApplicationAddress;
			public uint dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort wProcessorLevel;
			public ushort wProcessorRevision;		
		};

		[DllImport("Coredll")]	
		public static extern void GetSystemInfo (ref SYSTEM_INFO SystemInfo);

		public static ProcessUtil.PROCESSOR_ARCHITECTURE GetCPUArchitecture()
		{
			ProcessUtil.SYSTEM_INFO pSysInfo = new ProcessUtil.SYSTEM_INFO();
			ProcessUtil.GetSystemInfo(ref pSysInfo);			
			// The raw wProcessorArchitecture number is cast straight to the enum, so a value
			// outside its members comes back unnamed.
			return (PROCESSOR_ARCHITECTURE)pSysInfo.wProcessorArchitecture;
		}
		
		
		#endregion architecture
	}
}
