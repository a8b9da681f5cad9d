/*
 * Holds the build's version numbers and derives a label from BuildTag once, in the static
 * constructor, for use in the display string.
 */
using System;

internal static class VersionInfo
{
    internal static int MajorVersion = 4;
    internal static int MinorVersion = 2;
    internal static int BuildNumber = 3735;
    internal static int Revision = 5913;
    internal static string BuildTag = "";
    internal static string Label;

    static VersionInfo()
    {
        Label = "main";
        // A blank tag, Release, or anything starting with HEAD (case-insensitive) maps to main;
        // any other tag becomes the label.
        if (string.IsNullOrWhiteSpace(BuildTag) ||
            BuildTag.Equals("Release", System.StringComparison.OrdinalIgnoreCase) ||
            BuildTag.Equals("HEAD", System.StringComparison.OrdinalIgnoreCase) ||
            BuildTag.StartsWith("HEAD", System.StringComparison.OrdinalIgnoreCase))
        {
            Label = "main";
        }
        else
        {
            Label = BuildTag;
        }
    }

    internal static string ToDisplayString()
    {
        // With the label main this gives 4.2.3735.5913; other labels add a hyphen, the label and a
        // resource string.
        return MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString() + (!Label.Equals("main") ? "-" + Label + ResourceStrings.ReadResourceString("", 59729) : "");
    }
}
