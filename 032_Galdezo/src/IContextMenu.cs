using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// Only the first three vtable slots are declared, in native order. PreserveSig returns the HRESULT
/// instead of throwing.
/// </summary>
[SupportedOSPlatform("windows")]
[ComImport]
[Guid("000214E4-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IContextMenu
{
    [PreserveSig]
    int QueryContextMenu(nint idl, uint dwFlags, int hwnd, int riid, uint ppv);

    [PreserveSig]
    int InvokeCommand(ref CommandInvokeInfo pInfo);

    [PreserveSig]
    int GetCommandString(int iImage, uint flags, int riid, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ppv, int cch);
}
