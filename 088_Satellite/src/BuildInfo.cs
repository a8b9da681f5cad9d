/*
 * Holds the program's fixed version numbers and an optional build label, all assigned once in the
 * static constructor. It composes them into the version string that the service writes to its log
 * at startup.
 */
using System;

internal static class BuildInfo {
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int Revision;
    internal static int BuildNumber;
    internal static string RawLabel;
    internal static string Label;

    static BuildInfo() {
        MajorVersion = 4;
        MinorVersion = 2;
        Revision = 3735;
        BuildNumber = 5913;
        RawLabel = "";
        Label = "";

        // A null or whitespace-only raw label counts as no label.
        bool noLabel = string.IsNullOrWhiteSpace( RawLabel )
            || RawLabel.Equals( "", StringComparison.OrdinalIgnoreCase )
            || RawLabel.Equals( "", StringComparison.OrdinalIgnoreCase )
            || RawLabel.StartsWith( "", StringComparison.OrdinalIgnoreCase );

        if( noLabel )
            Label = "";
        else
            Label = RawLabel;
    }

    /// <summary>
    /// Joins major, minor, revision and build in that order, then appends the label suffix only
    /// when a label is set.
    /// </summary>
    internal static string ToVersionString() {
        var suffix = !Label.Equals( "" ) ? "" + Label + "" : "";
        return MajorVersion.ToString() + "" + MinorVersion.ToString() + "" + Revision.ToString() + "" + BuildNumber.ToString() + suffix;
    }
}
