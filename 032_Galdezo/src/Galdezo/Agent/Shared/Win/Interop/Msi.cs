using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Galdezo.Agent.Shared.Win.Interop;

/// <summary>
/// Windows Installer (msi.dll) calls for reading a package's properties and summary information.
/// </summary>
public static class Msi
{
    public const int MSIDBOPEN_READONLY = 0;

    /// <summary>
    /// Opens a patch (.msp) file; the value the Unicode entry points take.
    /// </summary>
    public const int MSIDBOPEN_PATCHFILE = 16;

    /// <summary>
    /// Summary information property ids (PID_*).
    /// </summary>
    public enum SummaryInformationPropertyId : uint
    {
        Template = 7,
        RevisionNumber = 9
    }

    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
    public static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

    [DllImport("msi.dll")]
    public static extern IntPtr MsiCreateRecord(uint fieldCount);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
    public static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

    [DllImport("msi.dll")]
    public static extern uint MsiViewExecute(IntPtr view, IntPtr record);

    [DllImport("msi.dll")]
    public static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

    [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref int valueSize);

    [DllImport("msi.dll")]
    public static extern uint MsiCloseHandle(IntPtr handle);

    [DllImport("msi.dll", EntryPoint = "MsiGetSummaryInformationW", CharSet = CharSet.Unicode)]
    public static extern uint MsiGetSummaryInformation(IntPtr database, string databasePath, uint updateCount, out IntPtr summaryInfo);

    [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoGetPropertyW", CharSet = CharSet.Unicode)]
    public static extern uint MsiSummaryInfoGetProperty(IntPtr summaryInfo, uint property, out uint dataType, out int value, out FILETIME fileTime, IntPtr buffer, ref uint bufferSize);
}
