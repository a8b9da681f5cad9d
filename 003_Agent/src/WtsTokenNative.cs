using System;
using System.Runtime.InteropServices;

// Reference to windows interface structs need because there is no WIN32 sdk wrapper in .NET (it is C and not that common)
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WtsTokenNative
{
    //https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken
    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern bool WTSQueryUserToken(uint SessionId, out nint Token);
}
