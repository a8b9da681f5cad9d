/*
 * Builds the version string from four fixed numbers plus an optional endpoint suffix, which the
 * static constructor resolves once.
 */
using System;

internal static class VersionInfo
{
    internal static int MajorVersion = 4,
                        MinorVersion = 2,
                        BuildNumber = 3735,
                        Revision = 5913;
    internal static string ConfiguredEndpoint = "";

    internal static string ResolvedEndpoint = "";
    /// <summary>
    /// Runs once, after the field initializers. Blank text, the literal ${VERSION_RELEASE}, release
    /// or anything under refs/heads/release/ (compared case-insensitively) yields no suffix.
    /// </summary>
    static VersionInfo()
    {
        if (!string.IsNullOrWhiteSpace(ConfiguredEndpoint)
            && !ConfiguredEndpoint.Equals("${VERSION_RELEASE}", StringComparison.OrdinalIgnoreCase)
            && !ConfiguredEndpoint.Equals("release", StringComparison.OrdinalIgnoreCase)
            && !ConfiguredEndpoint.StartsWith("refs/heads/release/", StringComparison.OrdinalIgnoreCase))
            ResolvedEndpoint = ConfiguredEndpoint;
        else
            ResolvedEndpoint = "";
    }

    internal static string ToVersionString()
    {
        // Example: ResolvedEndpoint feature-x gives 4.2.3735.5913+feature-x.
        return MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString() + (ResolvedEndpoint != "" ? "+" + ResolvedEndpoint : "");
    }
}
