/*
 * Holds fixed version numbers and a suffix, and formats them as a dotted version string. Field
 * initializers run before the static constructor, so the constructor sees the empty override and
 * sets the suffix.
 */
#pragma warning disable

using System;

internal static class BuildInfo
    {
        internal static int    MajorVersion   = byte.Parse("4");
        internal static int    MinorVersion   = byte.Parse ("2");
        internal static int    BuildNumber    = int.Parse ("3735");
        internal static int    Revision       = int.Parse("5913");
        internal static string SuffixOverride = "";
        internal static string Suffix         = "Beta";

        static BuildInfo()
        {
            // The suffix falls back to "Beta" when the override is blank, equals Branch or Sha in
            // any case, or starts with Tag.
            if (string.IsNullOrWhiteSpace(BuildInfo.SuffixOverride) || 
                BuildInfo.SuffixOverride.Equals("Branch", StringComparison.OrdinalIgnoreCase) ||
                BuildInfo.SuffixOverride.Equals("Sha"   , StringComparison.OrdinalIgnoreCase) ||
                BuildInfo.SuffixOverride.StartsWith("Tag"   , StringComparison.OrdinalIgnoreCase))
            {
                BuildInfo.Suffix = "Beta";
            }
            else
            {
                BuildInfo.Suffix = BuildInfo.SuffixOverride;
            }
        }

        internal static string ToVersionString()
        {
            // With the values above this gives "4.2.3735.5913". A suffix other than exactly "Beta"
            // (a case-sensitive check) is added with spaces around it.
            return BuildInfo.MajorVersion.ToString() + "." + 
                   BuildInfo.MinorVersion.ToString() + "." + 
                   BuildInfo.BuildNumber.ToString() + "." + 
                   BuildInfo.Revision.ToString() + (!BuildInfo.Suffix.Equals("Beta") ? " " + BuildInfo.Suffix + " " : "");
        }
    }
