using System.Runtime.InteropServices;
using System;

//Reference to windows interface structs need because there is no WIN32 sdk wrapper in .NET (it is C and not that common)
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class UserEnvNative
{

    //https://learn.microsoft.com/en-us/windows/win32/api/userenv/nf-userenv-createenvironmentblock
    [DllImport("userenv.dll", SetLastError = true)]
    internal static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, bool bInherit);

    //https://learn.microsoft.com/en-us/windows/win32/api/userenv/nf-userenv-destroyenvironmentblock
    [DllImport("userenv.dll", SetLastError = true)]
    internal static extern bool DestroyEnvironmentBlock(nint lpEnvironment);
}
