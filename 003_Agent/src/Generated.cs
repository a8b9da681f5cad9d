/*
 * Holds the build's version numbers and renders them as text, and registers WinRT COM interop
 * lookups when the module loads. BuildInfo fixes its values in a static constructor, so
 * ToVersionString always sees them set on first use. ComProjectionRegistry's RegisterLookups runs
 * as a module initializer and hands two callbacks to WinRT's ComWrappersSupport. Both callbacks
 * match types by their exact ToString text and return null for any type they do not list.
 */
using System;
using System.Collections.Generic;
using WinRT;
internal static class BuildInfo
{
    internal static global::System.Int32 MajorVersion;
    internal static global::System.Int32 MinorVersion;
    internal static global::System.Int32 BuildNumber;
    internal static global::System.Int32 Revision;
    internal static global::System.String RawSuffix;
    internal static global::System.String Suffix;

    static BuildInfo()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        RawSuffix = "";
        Suffix = @"";
        // A raw suffix that is blank, equal to dirty or source, or starting with source- (in any
        // letter case) is dropped; any other raw suffix is kept unchanged.
        if (string.IsNullOrWhiteSpace(RawSuffix) ||
            RawSuffix.Equals(@"dirty", StringComparison.OrdinalIgnoreCase) ||
            RawSuffix.Equals(@"source", StringComparison.OrdinalIgnoreCase) ||
            RawSuffix.StartsWith(@"source-", StringComparison.OrdinalIgnoreCase)
            )
        {
            Suffix = @"";
        }
        else
        {
            Suffix = RawSuffix;
        }
    }
    internal static global::System.String ToVersionString()
    {
        // With an empty Suffix the result is just the four numbers, 4.2.3735.5913; with a suffix
        // such as beta it becomes 4.2.3735.5913-beta- followed by the fixed hexadecimal string.
        return
            MajorVersion.ToString() + "." +
            MinorVersion.ToString() + "." +
            BuildNumber.ToString() + "." +
            Revision.ToString() +
            (!Suffix.Equals("")
                ? "-" +
                Suffix + "-13a3e90eb1e8b9d2f7171597edddae4d4f9fa429"
                : ""
            );
    }
}
internal static class ComProjectionRegistry
{
    /// <summary>
    /// Runs once when the module loads, before other code in the module, so both lookups are
    /// registered before any of the listed types reach WinRT.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterLookups()
    {
        global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(GetComInterfaceEntries);
        global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(GetRuntimeClassName);
    }
    private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetComInterfaceEntries(global::System.Type type)
    {
        var name = type.ToString();
        // The match includes the generic argument's full assembly identity, version and key token,
        // so this list type matches only when exactly that assembly is bound; it gets the IList
        // and IEnumerable entries.
        if (name == @"System.Collections.Generic.IReadOnlyList`1[[Microsoft.Windows.EventLogging.ChannelInformation, Microsoft.Windows.EventLogging, Version=0.2411.101.0, Culture=neutral, PublicKeyToken=8874663691db3ad0]]")
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.System.Collections.IListMethods.IID,
                    Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                    Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                }
            };
        }
        else if (name == @"System.IDisposable" || name == @"Microsoft.Windows.EventLogging.ITraceEventLoggingChannel" || name == @"Microsoft.Windows.EventLogging.ITraceEventLoggingClient")
        {
            // The disposable type and both logging interfaces get only the IDisposable entry.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.System.IDisposableMethods.IID,
                    Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                }
            };
        }
        return null;
    }
    private static string GetRuntimeClassName(global::System.Type type)
    {
        var name = type.ToString();
        // ChannelInformation maps to its own name, while the disposable type and both logging
        // interfaces all map to the channel interface's name.
        if (name == @"Microsoft.Windows.EventLogging.ChannelInformation")
        {
            return @"Microsoft.Windows.EventLogging.ChannelInformation";
        }
        else if (name == @"Microsoft.Windows.EventLogging.ITraceEventLoggingChannel" || name == @"System.IDisposable" || name == @"Microsoft.Windows.EventLogging.ITraceEventLoggingClient")
        {
            return @"Microsoft.Windows.EventLogging.ITraceEventLoggingChannel";
        }
        return null;
    }
}
