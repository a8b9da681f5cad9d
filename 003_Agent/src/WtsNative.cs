using System.Runtime.InteropServices;
using System;

//Reference to windows interface structs need because there is no WIN32 sdk wrapper in .NET (it is C and not that common)
internal static class WtsNative
{
    [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
    internal static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, int wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);

    [StructLayout(LayoutKind.Sequential)]
    internal struct ClientAddress
    {
        public uint AddressFamily;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Address;
    }
}
