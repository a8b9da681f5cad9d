using System.Runtime.InteropServices;
using System;

//Reference to windows interface structs need because there is no WIN32 sdk wrapper in .NET (it is C and not that common)
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class KernelNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr hObject);

    //https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getproductinfo
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetProductInfo(int dwOSMajorVersion, int dwOSMinorVersion, int dwSpMajorVersion, int dwSpMinorVersion, out int pdwReturnedProductType);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool IsWow64Process2(IntPtr hProcess, out ushort pProcessMachine, out ushort pNativeMachine);
}
