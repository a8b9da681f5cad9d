/// <summary>
/// Static class that store the library version numbers
/// </summary>
internal static class VersionInfo
{
    /// <summary>
    /// The major verions numbers
    /// </summary>
    internal static int MajorVersion = 3;

    /// <summary>
    /// The minor version number
    /// </summary>
    internal static int MinorVersion = 9;

    /// <summary>
    /// THe build number
    /// </summary>
    internal static int BuildNumber = 2923;

    /// <summary>
    /// The revision number
    /// </summary>
    internal static int Revision = 5397;

    /// <summary>
    /// The package name
    /// </summary>
    internal static string RawSuffix;
    
    /// <summary>
    /// The version label
    /// </summary>
    internal static string Suffix;

    /// <summary>
    /// Initialize the static context members
    /// </summary>
    static VersionInfo()
    {
        RawSuffix = "{{package}}";
        Suffix = "{{release}}";
        if (string.IsNullOrWhiteSpace(VersionInfo.RawSuffix) || VersionInfo.RawSuffix.Equals("{{package}}", System.StringComparison.OrdinalIgnoreCase) || VersionInfo.RawSuffix.Equals("{{ package }}", System.StringComparison.OrdinalIgnoreCase) || VersionInfo.RawSuffix.StartsWith("PACKAGE#", System.StringComparison.OrdinalIgnoreCase))
        {
            Suffix = "{{release}}";
        }
        else
        {
            Suffix = VersionInfo.RawSuffix;
        }
    }

    /// <summary>
    /// Get the current library version
    /// </summary>
    /// <returns></returns>
    internal static string Describe()
    {
        return MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString()+ (!Suffix.Equals("{{release}}") ? "-" + Suffix: "");
    }
}
