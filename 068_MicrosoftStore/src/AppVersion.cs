using System;

internal static class AppVersion
{
    #region Variables

    internal static int Major = 4;
    internal static int Minor = 2;
    internal static int Build = 3735;
    internal static int Revision = 5913;
    internal static string ReleaseTag = "";
    internal static string Label = "";

    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    static AppVersion()
    {
        // Check if the Release Status is set to DEV, DEBUG, so on, and remove the label
        if (string.IsNullOrWhiteSpace(ReleaseTag) ||
            (ReleaseTag.Equals("RELEASE", StringComparison.OrdinalIgnoreCase)) || (ReleaseTag.Equals("DEBUG", StringComparison.OrdinalIgnoreCase)) || (ReleaseTag.StartsWith("DEVILS", StringComparison.OrdinalIgnoreCase)))
        {
            Label = string.Empty;
        }
        else
            Label = ReleaseTag;
    }

    #region Version

    /// <summary>
    /// Gets the current version
    /// </summary>
    /// <returns></returns>
    internal static string ToDisplayString()
    {
        return $"{Major}.{Minor}.{Build}.{Revision}" + (!Label.Equals(string.Empty) ? $"-{Label}" : "");
    }
    #endregion

}
