using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

/// <summary>
/// Win32 calls the agent's prompts and credential records use: window checks, the open-file, pick-icon
/// and browse-for-folder dialogs, and the credential manager's record layout.
/// </summary>
internal static class CredApi
{
    internal enum CredentialKind : uint
    {
        CRED_TYPE_GENERIC = 1,
        CRED_TYPE_DOMAIN_PASSWORD = 2
    }

    /// <summary>
    /// Layout of the native CREDENTIALW record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NativeCredentialStruct
    {
        public uint Flags;
        public CredentialKind Type;
        public string TargetName;
        public string Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// Layout of the native OPENFILENAMEW record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct OpenFileNameInfo
    {
        public int structSize;
        public IntPtr owner;
        public IntPtr instance;
        public string filter;
        public string customFilter;
        public int maxCustFilter;
        public int filterIndex;
        public string file;
        public int maxFile;
        public string fileTitle;
        public int maxFileTitle;
        public string initialDir;
        public string title;
        public int flags;
        public short fileOffset;
        public short fileExtension;
        public string defExt;
        public IntPtr custData;
        public IntPtr hook;
        public string templateName;
        public IntPtr reservedPtr;
        public int reservedInt;
        public int flagsEx;
    }

    internal delegate int BrowseCallback(IntPtr hwnd, uint message, IntPtr lParam, IntPtr data);

    /// <summary>
    /// Layout of the native BROWSEINFOW record; <see cref="lpfnCallbackData"/> stands in the slot of
    /// the display-name buffer, which the dialog may be given as null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FolderBrowseInfo
    {
        public IntPtr hwndOwner;
        public IntPtr pidlRoot;
        public string lpfnCallbackData;
        public string lpszTitle;
        public uint ulFlags;
        public BrowseCallback lpfn;
        public IntPtr lParam;
        public int iImage;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindow(IntPtr hWnd);

    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetOpenFileName(ref OpenFileNameInfo info);

    [DllImport("comdlg32.dll")]
    internal static extern int CommDlgExtendedError();

    [DllImport("shell32.dll", EntryPoint = "PickIconDlg", CharSet = CharSet.Unicode)]
    internal static extern int PickIconDialog(IntPtr hwndOwner, StringBuilder iconPath, int iconPathSize, ref int iconIndex);

    [DllImport("shell32.dll", EntryPoint = "SHBrowseForFolderW", CharSet = CharSet.Unicode)]
    internal static extern IntPtr BrowseForFolder(ref FolderBrowseInfo info);

    [DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDListW", CharSet = CharSet.Unicode)]
    internal static extern int GetPathFromIdList(IntPtr pidl, StringBuilder path);

    internal enum ResourceScope
    {
        GlobalNetwork = 2
    }

    internal enum ResourceKind
    {
        Disk = 1
    }

    internal enum ResourceDisplayType
    {
        Share = 3
    }

    /// <summary>
    /// Layout of the native NETRESOURCEW record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NetResource
    {
        public ResourceScope dwScope;
        public ResourceKind dwType;
        public ResourceDisplayType dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    internal delegate bool EnumResNameProc(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    internal static extern int WNetAddConnection2(ref NetResource netResource, string password, string username, int flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    internal static extern int WNetCancelConnection2(string name, uint flags, int force);

    /// <summary>
    /// The remote name a local drive is connected to (WNetGetConnectionW).
    /// </summary>
    [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
    internal static extern int WNetGetUniversalName(string localName, StringBuilder remoteName, ref int length);

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool FreeLibrary(IntPtr module);

    [DllImport("kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumResourceNames(IntPtr module, IntPtr type, EnumResNameProc callback, IntPtr lParam);

    [DllImport("kernel32.dll", EntryPoint = "FindResourceW", SetLastError = true)]
    internal static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr LoadResource(IntPtr module, IntPtr resourceInfo);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr LockResource(IntPtr resourceData);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint SizeofResource(IntPtr module, IntPtr resourceInfo);
}
