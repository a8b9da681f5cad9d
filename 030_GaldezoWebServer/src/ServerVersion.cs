/// <summary>
/// Sets four fixed version numbers and a configured tag in a static constructor. Describe joins the
/// numbers with dots and appends "-" plus the tag. No suffix is added when the tag is blank, is
/// "Default" or "Ignore" in any case, or starts with "Floating", so a tag "beta" gives a "-beta"
/// suffix.
/// </summary>
internal static class ServerVersion
{
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int Revision;

    internal static string ConfiguredTag;

    internal static string VersionTag;
    static ServerVersion()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        ConfiguredTag = "";

        if (string.IsNullOrWhiteSpace(ConfiguredTag) || ConfiguredTag.Equals("Default", System.StringComparison.OrdinalIgnoreCase) || ConfiguredTag.Equals("Ignore", System.StringComparison.OrdinalIgnoreCase) || ConfiguredTag.StartsWith("Floating", System.StringComparison.OrdinalIgnoreCase))
            VersionTag = string.Empty;
        else
            VersionTag = ConfiguredTag;
    }

    internal static string Describe()
    {
        return MajorVersion.ToString() + '.' + MinorVersion.ToString() + '.' + BuildNumber.ToString() + '.' + Revision.ToString() + ("" != VersionTag ? '-' + VersionTag : "");
    }
}
