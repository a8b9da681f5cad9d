/// <summary>
/// Builds the program's version string from the four number fields, adding "-branch" only when
/// branch isn't "unknown". The static constructor sets branch once from suffix, leaving "unknown"
/// for a blank suffix, "latest", "stable" or a "PR-" prefix. With the empty suffix, Get returns
/// "4.2.3735.5913".
/// </summary>
internal static class Version
{
    internal static int major = 4;
    internal static int minor = 2;
    internal static int patch = 3735;
    internal static int revision = 5913;
    internal static string suffix = "";
    internal static string branch = "unknown";

    static Version()
    {
        if(string.IsNullOrWhiteSpace(suffix) || suffix.Equals("latest", System.StringComparison.OrdinalIgnoreCase) || suffix.Equals("stable", System.StringComparison.OrdinalIgnoreCase) || suffix.StartsWith("PR-", System.StringComparison.OrdinalIgnoreCase))
        {
            branch = "unknown";
            return;
        }
        branch = suffix;
    }

    static internal string Get()
    {
        return string.Concat(major.ToString(), ".", minor.ToString(), ".", patch.ToString(), ".", revision.ToString(), !(branch.Equals("unknown")) ? $"-{branch}" : "");
    }
}
