/*
 * Declares the two native calls that the platform probe uses: GetNativeSystemInfo from kernel32 on
 * Windows and uname from libc on Unix-like systems.
 */
using System;
using System.Runtime.InteropServices;

internal class PlatformNative {

	// kernel32.dll
	[DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
	internal extern static void GetNativeSystemInfo(ref NativeSystemInfo lpSystemInfo);

	// libc (linux c library)
	[DllImport("libc", EntryPoint = "uname")]
	internal static extern int Uname(IntPtr buf);

	/// <summary>
	/// The fields follow the native structure's order and sizes, since the call fills it by
	/// position; only ProcessorArchitecture is read.
	/// </summary>
	internal struct NativeSystemInfo {
		public short ProcessorArchitecture;
		public short Reserved;
		public int PageSize;
		public IntPtr MinimumApplicationAddress;
		public IntPtr MaximumApplicationAddress;
		public IntPtr ActiveProcessorMask;
		public int NumberOfProcessors;
		public int ProcessorType;
		public int AllocationGranularity;
		public short ProcessorLevel;
		public short ProcessorRevision;
	}

}
