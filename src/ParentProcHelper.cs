/*
 * Finds the process that started the current one by walking a Windows Toolhelp process snapshot,
 * and exposes that process's executable file name through Filename. It relies on kernel32 calls,
 * so it only works on Windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GrowaloneServerV1 {
	public class ParentProcHelper {
		public static string Credits = "Thanks to Sam Sample on Pastebin (aka user#0000 on Discord) for this!";
		public static string Filename {
			get {
				// GetParentProcess can return null, and MainModule may be unreadable for some
				// processes, so this getter can throw.
				return Path.GetFileName(GetParentProcess().MainModule.FileName);
			}
		}
		// OS constants
		private static UInt32 TH32CS_SNAPPROCESS = 0x00000002;

		// OS API structure
		[StructLayout(LayoutKind.Sequential)]
		public struct PROCESSENTRY32 {
			/// <summary>
			/// The fields follow the native structure's order and types because it is marshaled
			/// sequentially; szExeFile is a fixed 260-character buffer.
			/// </summary>
			public UInt32 dwSize;
			public UInt32 cntUsage;
			public UInt32 th32ProcessID;
			public IntPtr th32DefaultHeapID;
			public UInt32 th32ModuleID;
			public UInt32 cntThreads;
			public UInt32 th32ParentProcessID;
			public Int32 pcPriClassBase;
			public UInt32 dwFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szExeFile;
		}

		// OS API Declarations
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr CreateToolhelp32Snapshot(UInt32 dwFlags, UInt32 th32ProcessID);

		[DllImport("kernel32.dll")]
		private static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		[DllImport("kernel32.dll")]
		private static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		private static Process GetParentProcess() {
			int parentPid = 0;
			int iCurrentProcessId = Process.GetCurrentProcess().Id;

			// Get list of all system processes
			IntPtr handleToSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
			if (handleToSnapshot == IntPtr.Zero) {
				return null;
			}

			PROCESSENTRY32 procEntry = new PROCESSENTRY32();
			// dwSize must hold the marshaled struct size before Process32First, which checks it
			// against the buffer it receives.
			procEntry.dwSize = (UInt32)Marshal.SizeOf(typeof(PROCESSENTRY32));

			if (!Process32First(handleToSnapshot, ref procEntry)) {
				return null;
			}

			// Walks the snapshot until it finds the entry for the current process and takes its
			// parent ID. The loop stops once parentPid is nonzero or the entries run out, and a
			// recorded parent ID of 0 leads to null.
			do {
				if (iCurrentProcessId == procEntry.th32ProcessID) {
					parentPid = ((int)procEntry.th32ParentProcessID);
				}
			} while (parentPid == 0 && Process32Next(handleToSnapshot, ref procEntry));

			if (parentPid > 0) {
				// GetProcessById throws if no process with that ID is still running.
				return Process.GetProcessById(parentPid);
			}
			return null;
		}
	}
}
