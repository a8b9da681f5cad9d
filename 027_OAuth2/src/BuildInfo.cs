using System;

internal static class BuildInfo
{
    /// <summary>
    /// Major version for this assembly.
    /// </summary>
    internal static int VersionMajor;

    /// <summary>
    /// Minor version for this assembly.
    /// </summary>
    internal static int VersionMinor;

    /// <summary>
    /// Build number for this assembly.
    /// </summary>
    internal static int BuildNumber;

    /// <summary>
    /// Revision version for this assembly.
    /// </summary>
    internal static int Revision;

    /// <summary>
    /// Raw release channel for this assembly.
    /// </summary>
    internal static string RawChannel;

    /// <summary>
    /// Release channel name appended to the version of this assembly.
    /// </summary>
    internal static string ChannelName;

    static BuildInfo()
    {
        VersionMajor = 4;
        VersionMinor = 2;
        BuildNumber = 3735;
        Revision = 5913;
        RawChannel = "";
        ChannelName = "";

        if (string.IsNullOrWhiteSpace(RawChannel) || RawChannel.Equals("dev", StringComparison.OrdinalIgnoreCase) || RawChannel.Equals("master", StringComparison.OrdinalIgnoreCase) || RawChannel.StartsWith("REL", StringComparison.OrdinalIgnoreCase))
            ChannelName = "";
        else
            ChannelName = RawChannel;
    }

    /// <summary>
    /// Retrieves the assembly version as a string.
    /// </summary>
    /// <returns>The assembly version string.</returns>
    internal static string ToVersionString()
    {
        return (VersionMajor.ToString() + "." + VersionMinor.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString() + (!ChannelName.Equals("") ? "-" + ChannelName + "" : ""));
    }
}
