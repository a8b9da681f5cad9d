using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// Methods must stay in IPersistFile vtable order after GetClassId. Reordering them calls the wrong
/// native method.
/// </summary>
[SupportedOSPlatform("windows")]
[ComImport]
[Guid("0000010B-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPersistedFile
{
    [PreserveSig]
    int GetClassId(out Guid pClassID);

    [PreserveSig]
    int IsDirty();

    /// <summary>
    /// grfMode takes STGM flags.
    /// </summary>
    [PreserveSig]
    int Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint grfMode);

    [PreserveSig]
    int Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);

    [PreserveSig]
    int SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string ppszFileName);

    /// <summary>
    /// The StringBuilder must be given enough capacity before the call.
    /// </summary>
    [PreserveSig]
    int GetCurrentFile([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFileName);
}
