using System;
using System.Runtime.InteropServices;

namespace Galdezo.Agent.Module.Printer;

/// <summary>
/// The Windows print spooler (winspool.drv) and network connection (mpr.dll) calls and structures
/// <see cref="Printers"/> uses on Windows.
/// </summary>
internal static class Printers_Windows
{
    [Flags]
    internal enum PRINTER_CONNECTION_FLAGS : uint
    {
        PRINTER_ENUM_DEFAULT = 0x00000001,
        PRINTER_ENUM_LOCAL = 0x00000002,
        PRINTER_ENUM_CONNECTIONS = 0x00000004,
        PRINTER_ENUM_NAME = 0x00000008,
        PRINTER_ENUM_REMOTE = 0x00000010,
        PRINTER_ENUM_SHARED = 0x00000020,
        PRINTER_ENUM_NETWORK = 0x00000040
    }

    internal enum NETRESOURCE_SCOPE : uint
    {
        RESOURCE_CONNECTED = 1,
        RESOURCE_GLOBALNET = 2,
        RESOURCE_REMEMBERED = 3
    }

    internal enum NETRESOURCE_TYPE : uint
    {
        RESOURCETYPE_ANY = 0,
        RESOURCETYPE_DISK = 1,
        RESOURCETYPE_PRINT = 2
    }

    internal enum NETRESOURCE_DISPLAYTYPE : uint
    {
        RESOURCEDISPLAYTYPE_GENERIC = 0,
        RESOURCEDISPLAYTYPE_DOMAIN = 1,
        RESOURCEDISPLAYTYPE_SERVER = 2,
        RESOURCEDISPLAYTYPE_SHARE = 3
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct PRINTER_INFO_2A
    {
        public string pServerName;
        public string pPrinterName;
        public string pShareName;
        public string pPortName;
        public string pDriverName;
        public string pComment;
        public string pLocation;
        public IntPtr pDevMode;
        public string pSepFile;
        public string pPrintProcessor;
        public string pDatatype;
        public string pParameters;
        public IntPtr pSecurityDescriptor;
        public PRINTER_CONNECTION_FLAGS Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct PRINTER_DEFAULTSA
    {
        public string pDatatype;
        public IntPtr pDevMode;
        public uint DesiredAccess;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DEVMODEA
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public short dmOrientation;
        public short dmPaperSize;
        public short dmPaperLength;
        public short dmPaperWidth;
        public short dmScale;
        public short dmCopies;
        public short dmDefaultSource;
        public short dmPrintQuality;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    /// <summary>NETRESOURCEA, for <see cref="WNetAddConnection"/>.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct WNetAddConnectionV2A
    {
        public NETRESOURCE_SCOPE dwScope;
        public NETRESOURCE_TYPE dwType;
        public NETRESOURCE_DISPLAYTYPE dwDisplayType;
        public uint dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool EnumPrintersA(PRINTER_CONNECTION_FLAGS flags, string name, uint level, IntPtr printerEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool AddPrinterConnectionA(string name);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool SetDefaultPrinterA(string name);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "DeletePrinterConnectionA")]
    internal static extern bool RemovePrinterConnectionA(string name);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool OpenPrinterA(string printerName, out IntPtr printer, ref PRINTER_DEFAULTSA defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool DeletePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool GetPrinterA(IntPtr printer, uint level, IntPtr buffer, uint cbBuf, ref uint pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool SetPrinterA(IntPtr printer, uint level, ref PRINTER_INFO_2A info, uint command);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern IntPtr AddPrinterA(string name, uint level, ref PRINTER_INFO_2A info);

    [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "DocumentPropertiesA")]
    internal static extern int DocumentProperties(IntPtr hwnd, IntPtr printer, string deviceName, IntPtr devModeOutput, ref IntPtr devModeInput, int mode);

    [DllImport("mpr.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "WNetAddConnection2A")]
    internal static extern int WNetAddConnection(ref WNetAddConnectionV2A netResource, string password, string userName, uint flags);
}
