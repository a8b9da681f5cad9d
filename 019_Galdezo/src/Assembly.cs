/*
 * Holds the numeric version parts and a prerelease tag, and joins them into one version string.
 * The static constructor sets the revision from the prerelease tag before any member is used.
 */
using System;

internal static class Assembly
{
  internal static int VersionMajor = 4;
  internal static int VersionMinor = 2;
  internal static int VersionClient = 3735;
  internal static int VersionBuild = 5913;
  internal static string VersionPrerelease = "";
  internal static string VersionRevision = "";

  static Assembly()
  {
    if (string.IsNullOrWhiteSpace(VersionPrerelease) || VersionPrerelease.Equals("", StringComparison.OrdinalIgnoreCase) || VersionPrerelease.Equals("", StringComparison.OrdinalIgnoreCase) || VersionPrerelease.StartsWith("", StringComparison.OrdinalIgnoreCase))
    {
      VersionRevision = "";
      return;
    }
    VersionRevision = VersionPrerelease;
  }

  /// <summary>
  /// Joins the four numbers with dots and appends "-" plus the revision only when the revision is
  /// non-empty, e.g. 4.2.3735.5913 when it is empty.
  /// </summary>
  internal static string VersionStr()
  {
    return VersionMajor + "." + VersionMinor + "." + VersionClient + "." + VersionBuild + (VersionRevision != "" ? "-" + VersionRevision + "" : "");
  }
}
