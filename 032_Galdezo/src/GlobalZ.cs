/*
 * Holds build metadata and registers lookups for WinRT COM interop. BuildInfo's static constructor
 * sets four version numbers and picks a channel. Because ChannelOverride is empty, the whitespace
 * check picks the default channel text. ToVersionString joins the four numbers with a separator
 * and appends the channel, wrapped in extra text, only when the channel differs from a given text.
 * ComLookupRegistrar runs as a module initializer, before other code in the module, and hands two
 * lookup functions to ComWrappersSupport.
 */
using System;
using System.Runtime.CompilerServices;
using ABI.System;
using WinRT;

internal static class BuildInfo
{
    static BuildInfo()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        ChannelOverride = "";
        Channel = TextResolver.ResolveText("", 61090);
        // Any override that is blank, matches one of two texts ignoring case, or starts with a
        // given prefix falls back to the default channel. Anything else is used as it stands.
        if (string.IsNullOrWhiteSpace(ChannelOverride) || ChannelOverride.Equals(TextResolver.ResolveText("", 60127), StringComparison.OrdinalIgnoreCase) || ChannelOverride.Equals(TextResolver.ResolveText("", 60001), StringComparison.OrdinalIgnoreCase) || ChannelOverride.StartsWith(TextResolver.ResolveText("", 60481), StringComparison.OrdinalIgnoreCase))
        {
            Channel = TextResolver.ResolveText("", 61090);
        }
        else
        {
            Channel = ChannelOverride;
        }
    }

    internal static string ToVersionString()
    {
        return MajorVersion.ToString() + TextResolver.ResolveText("", 62848) + MinorVersion.ToString() + TextResolver.ResolveText("", 62848) + BuildNumber.ToString() + TextResolver.ResolveText("", 62848) + Revision.ToString() + (!Channel.Equals(TextResolver.ResolveText("", 58730)) ? TextResolver.ResolveText("", 61055) + Channel + TextResolver.ResolveText("", 62222) : string.Empty);
    }

    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int Revision;
    internal static string ChannelOverride;
    internal static string Channel;
}

internal static class ComLookupRegistrar
{
    [ModuleInitializer]
    internal static void RegisterLookups()
    {
        ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(GetComInterfaceEntries);
        ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(GetRuntimeClassName);
    }

    private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetComInterfaceEntries(global::System.Type type)
    {
        string typeName = type.ToString();
        // Two matching type names get a single IDisposable interface entry. Every other type gets
        // null.
        if (typeName == TextResolver.ResolveText("", 62160) || typeName == TextResolver.ResolveText("", 63500))
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[1] { new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr } };
        }

        return null;
    }

    private static string GetRuntimeClassName(global::System.Type type)
    {
        string typeName = type.ToString();
        // Two type names map to one runtime class name, and any other type returns null.
        if (typeName == TextResolver.ResolveText("", 59338) || typeName == TextResolver.ResolveText("", 61933))
        {
            return TextResolver.ResolveText("", 61174);
        }

        return null;
    }
}
