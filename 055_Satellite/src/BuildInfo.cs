/*
 * Holds the build's version numbers and release channel, all set once in the static constructor,
 * and formats them as one version string. The channel becomes a label suffix unless it is blank,
 * latest, stable or starts with development.
 */
using System;

internal static class BuildInfo {
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int Revision;
    internal static string Channel;

    internal static string Label;

    static BuildInfo() {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        Channel = "testing/4.2-security";
        Label = "";

        if ( string.IsNullOrWhiteSpace( Channel ) || Channel.Equals( "latest", StringComparison.OrdinalIgnoreCase ) || Channel.Equals( "stable", StringComparison.OrdinalIgnoreCase ) || Channel.StartsWith( "development", StringComparison.OrdinalIgnoreCase ) ) {
            Label = "";
        } else {
            Label = Channel;
        }
    }

    internal static string FormatVersion() {
        // Example: with the values above the label is the channel, giving
        // 4.2.3735.5913-testing/4.2-security; an empty label gives just 4.2.3735.5913.
        return $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{Revision}{( Label.Equals( "" ) ? "" : $"-{Label}" )}";
    }
}
