using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// Declares IShellLinkW. The method order is the vtable order, so members must not be reordered or
/// removed.
/// </summary>
[SupportedOSPlatform("windows")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkNative
{
    /// <summary>
    /// Each getter fills a caller-sized StringBuilder. The cch argument must not exceed its
    /// capacity, or the native side may overrun it.
    /// </summary>
    int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pathBuffer, int cchMaxPath, out FindData findData, PathFlags fFlags);
    int GetIDList(out nint ppIDList);
    int SetIDList(nint pidl);
    int GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxPath);
    int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    int GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder ppszDir, int cchMax);
    int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    int GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMax);
    int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    /// <summary>
    /// The hotkey packs the virtual key code in the low byte and the modifiers in the high byte.
    /// </summary>
    int GetHotkey(out short pwHotkey);
    int SetHotkey(short wHotkey);
    int GetShowCmd(out int pwShowCmd);
    int SetShowCmd(int iShowCmd);
    int GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
    int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszRelativePath, int dwReserved);
    int Resolve(nint hwnd, ResolveFlags fFlags);
    int SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}

/// <summary>
/// Flags for GetPath.
/// </summary>
[Flags]
[SupportedOSPlatform("windows")]
internal enum PathFlags
{
    ShortPath = 0x00000001,
    UncPriority = 0x00000002,
    RawPath = 0x00000004
}

/// <summary>
/// Must match CMINVOKECOMMANDINFO. CbSize must be set to the marshalled size before InvokeCommand.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
[SupportedOSPlatform("windows")]
internal struct CommandInvokeInfo
{
    public int    CbSize;
    public int    Mask;
    public nint   Hwnd;
    /// <summary>
    /// Verb is a pointer, so it can carry either a string or an integer command offset.
    /// </summary>
    public nint   Verb;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Parameters;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Directory;
    public int    Show;
    public int    HotKey;
    public nint   Icon;
}

/// <summary>
/// Mirrors WIN32_FIND_DATA. The fixed-length string fields are 260 and 14 characters wide.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
[SupportedOSPlatform("windows")]
internal struct FindData
{
    [MarshalAs(UnmanagedType.U4)]
    public uint FileAttributes;
    /// <summary>
    /// The three time fields are FILETIME pairs read as single 64-bit values.
    /// </summary>
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    [MarshalAs(UnmanagedType.U4)]
    public uint FileSizeHigh;
    [MarshalAs(UnmanagedType.U4)]
    public uint FileSizeLow;
    [MarshalAs(UnmanagedType.U4)]
    public uint Reserved0;
    [MarshalAs(UnmanagedType.U4)]
    public uint Reserved1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string FileName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
    public string AlternateFileName;
}

/// <summary>
/// Flags for Resolve. NoUi suppresses dialogs, which matters when no interactive desktop is
/// present.
/// </summary>
[Flags]
[SupportedOSPlatform("windows")]
internal enum ResolveFlags
{
    NoUi = 0x1,
    AnyMatch = 0x2,
    Update = 0x4,
    NoUpdate = 0x8,
    NoSearch = 0x10,
    NoTrack = 0x20,
    NoLinkInfo = 0x40,
    InvokeMsi = 0x80
}
