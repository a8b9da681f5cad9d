/*
 * Holds fixed version numbers and a release label. It formats them as a four-part version string
 * and appends the label in parentheses when a real one is set.
 */
using System;

static class VersionInfo
{
  internal static readonly int MajorVersion, MinorVersion, BuildNumber, Revision;
  internal static readonly string ReleaseTag, ReleaseLabel;
  static VersionInfo()
  {
    MajorVersion = 3;
    MinorVersion = 9;
    BuildNumber = 2923;
    Revision = 5397;

    ReleaseTag = "$(GitBranch)";
    ReleaseLabel = "$(GitCommit)";
    // A blank tag, HEAD, or an unsubstituted branch placeholder sets the label to the commit
    // sentinel. Otherwise the branch name becomes the label.
    if (string.IsNullOrWhiteSpace(ReleaseTag) || ReleaseTag.Equals("HEAD", StringComparison.OrdinalIgnoreCase) || ReleaseTag.Equals("$(GitBranch)", StringComparison.OrdinalIgnoreCase) || ReleaseTag.StartsWith("$(" + "git-branch", StringComparison.OrdinalIgnoreCase))
    {
      ReleaseLabel = "$(" + "git-commit)";
      return;
    }
    ReleaseLabel = ReleaseTag;
  }

  /// <summary>
  /// No suffix is added when the label equals the sentinel, giving "3.9.2923.5397". A label "main"
  /// would give "3.9.2923.5397 (main)".
  /// </summary>
  internal static string GetVersionString() => MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString() + (!ReleaseLabel.Equals("$(" + "git-commit)") ? " (" + ReleaseLabel + ")" : "");
}
