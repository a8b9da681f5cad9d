/*
 * Holds fixed version numbers and a label, and formats them into a version string. The static
 * constructor sets every field once; it keeps the decoded default Label when RawLabel is blank, or
 * matches either decoded value or starts with the decoded prefix, and otherwise uses RawLabel.
 */
using System;
internal static class VersionInfo
{
    internal static readonly Int32 MajorVersion;
    internal static readonly Int32 MinorVersion;
    internal static readonly Int32 BuildNumber;
    internal static readonly Int32 Revision;
    internal static readonly String RawLabel;
    internal static readonly String Label;
    static VersionInfo()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        RawLabel = "";
        Label = ResourceStrings.DecryptText("", 60819);
        // Matching ignores case, and the prefix check also catches longer labels.
        if (string.IsNullOrWhiteSpace(RawLabel) || RawLabel.Equals(ResourceStrings.DecryptText("", 63623), StringComparison.OrdinalIgnoreCase) || RawLabel.Equals(ResourceStrings.DecryptText("", 61039), StringComparison.OrdinalIgnoreCase) || RawLabel.StartsWith(ResourceStrings.DecryptText("", 58932), StringComparison.OrdinalIgnoreCase))
        {
            Label = ResourceStrings.DecryptText("", 60819);
            return;
        }
        Label = RawLabel;
    }
    internal static string ToVersionString()
    {
        // The same decoded separator goes between all four numbers; the label is wrapped in
        // decoded text and appended only when it differs from the decoded value it is checked
        // against.
        return MajorVersion.ToString() + ResourceStrings.DecryptText("", 59837) + MinorVersion.ToString() + ResourceStrings.DecryptText("", 59837) + BuildNumber.ToString() + ResourceStrings.DecryptText("", 59837) + Revision.ToString() + (!Label.Equals(ResourceStrings.DecryptText("", 60639)) ? ResourceStrings.DecryptText("", 63309) + Label + ResourceStrings.DecryptText("", 59674) : "");
    }
}
