/// <summary>
/// Holds the program's version as four numbers plus a pre-release label. Field initializers run
/// before the static constructor, which copies PreReleaseOverride into PreRelease unless the
/// override is blank, "release" or "debug" in any case, or starts with "github"; in those cases
/// PreRelease stays empty. FormatVersion joins the numbers with dots, giving 4.2.3735.5913 with the
/// values shown.
/// </summary>
internal static class BuildVersion {
    internal static int Major = 4;
    internal static int Minor = 2;
    internal static int Build = 3735;
    internal static int Revision = 5913;
    internal static string PreReleaseOverride = "";
    internal static string PreRelease;
    static BuildVersion() {
        PreRelease = "";
        if (string.IsNullOrWhiteSpace(PreReleaseOverride) || PreReleaseOverride.Equals("release", StringComparison.OrdinalIgnoreCase) || PreReleaseOverride.Equals("debug", StringComparison.OrdinalIgnoreCase) || PreReleaseOverride.StartsWith("github", StringComparison.OrdinalIgnoreCase)) {
            PreRelease = "";
        }
        else {
            PreRelease = PreReleaseOverride;
        }
    }
    internal static string FormatVersion() {
        return BuildVersion.Major.ToString() + "." + BuildVersion.Minor.ToString() + "." + BuildVersion.Build.ToString() + "." + BuildVersion.Revision.ToString() + (!BuildVersion.PreRelease.Equals("release") ? " " + BuildVersion.PreRelease + " (Pre-release)" : "");
    }
}
