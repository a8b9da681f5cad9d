using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galdezo.Deploy
{
    /// <summary>
    /// Registry keys, verbs and names of the Windows shell that <see cref="Shortcut"/> works with.
    /// </summary>
    internal static class ShellStrings
    {
        internal const string ShortcutExtension = ".lnk";
        internal const string TemporaryFolderSuffix = ".pin";
        /// <summary>An icon location ends in ",index".</summary>
        internal const string IconIndexPattern = @",-?\d+$";

        /// <summary>BHID_SFUIObject: binds a shell item to its context menu.</summary>
        internal const string ContextMenuHandlerId = "3981e225-f559-11d3-8e3a-00c04f6837d5";

        internal const string ShellKey = @"*\shell";
        internal const string TaskbarPinVerbKey = "{:}";
        internal const string TaskbarPinShellKey = ShellKey + @"\" + TaskbarPinVerbKey;
        internal const string TaskbarPinCommandKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\CommandStore\shell\Windows.taskbarpin";
        internal const string CommandHandlerValue = "ExplorerCommandHandler";
        internal const string DefaultCommandHandler = "{90AA3A4E-1CBA-4233-B8BB-535773D48449}";
        internal const string TaskbarPinValueName = "MUIVerb";
        internal const string TaskbarPinValueData = "Pin to taskbar";
        internal const string TaskbarPinVerb = TaskbarPinVerbKey;
        internal const string TaskbarUnpinVerb = "taskbarunpin";
    }

    /// <summary>CLSID_ShellLink.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class NativeShortcut
    {
    }

    [Flags]
    internal enum SLGP_FLAGS
    {
        SLGP_UNCPRIORITY = 0x2
    }

    [Flags]
    internal enum SLR_FLAGS
    {
        SLR_NO_UI = 0x1
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>IShellLinkW, methods in vtable order.</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    internal interface IShellLinkW
    {
        [PreserveSig] int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, out WIN32_FIND_DATA pfd, SLGP_FLAGS fFlags);
        [PreserveSig] int GetIDList(out IntPtr ppidl);
        [PreserveSig] int SetIDList(IntPtr pidl);
        [PreserveSig] int GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        [PreserveSig] int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        [PreserveSig] int GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        [PreserveSig] int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        [PreserveSig] int GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        [PreserveSig] int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        [PreserveSig] int GetHotkey(out short pwHotkey);
        [PreserveSig] int SetHotkey(short wHotkey);
        [PreserveSig] int GetShowCmd(out int piShowCmd);
        [PreserveSig] int SetShowCmd(int iShowCmd);
        [PreserveSig] int GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        [PreserveSig] int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        [PreserveSig] int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        [PreserveSig] int Resolve(IntPtr hwnd, SLR_FLAGS fFlags);
        [PreserveSig] int SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>IPersistFile (after IPersist.GetClassID), returning HRESULTs.</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    internal interface IPersistFile
    {
        [PreserveSig] int GetClassID(out Guid pClassID);
        [PreserveSig] int IsDirty();
        [PreserveSig] int Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
        [PreserveSig] int Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
    }

    /// <summary>IShellItem; only its first method is used.</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    internal interface IShellItem
    {
        [PreserveSig] int BindToHandler(IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IContextMenu ppv);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214E4-0000-0000-C000-000000000046")]
    internal interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, int indexMenu, int idCmdFirst, int idCmdLast, int uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(nint idCmd, uint uType, nint pReserved, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMax);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CMINVOKECOMMANDINFO
    {
        public int cbSize;
        public int fMask;
        public IntPtr hwnd;
        public IntPtr lpVerb;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public int nShow;
        public int dwHotKey;
        public IntPtr hIcon;
    }
}
