using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// One vtable method, returning a context menu handler for the given reason and interface id.
/// </summary>
[SupportedOSPlatform("windows")]
[ComImport]
[Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IComObjectFactory
{
    [PreserveSig]
    int BindToHandler(nint parentWindow, [MarshalAs(UnmanagedType.LPStruct)] Guid reason, [MarshalAs(UnmanagedType.LPStruct)] Guid iid, out IContextMenu op);
}
