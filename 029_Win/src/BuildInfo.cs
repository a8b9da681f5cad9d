/*
 * Holds the build's version numbers and release channel, all set once by the static constructor.
 * The constructor resolves Channel from RawChannel, and FormatVersion joins the numbers and, when
 * it applies, the channel into one display string.
 */
using System;

internal static class BuildInfo
{
  internal static int MajorVersion;
  internal static int MinorVersion;
  internal static int BuildNumber;
  internal static int Revision;
  internal static string RawChannel;
  internal static string Channel;
  static BuildInfo()
  {
    BuildInfo.MajorVersion = 4;
    BuildInfo.MinorVersion = 2;
    BuildInfo.BuildNumber = 3735;
    BuildInfo.Revision = 5913;
    BuildInfo.RawChannel = "";
    BuildInfo.Channel = ResourceTextDecoder.DecodeText("", 62565);
    // A blank raw channel, one equal to either of two listed values, or one starting with a listed
    // prefix (all compared case-insensitively) falls back to the default channel; only other
    // values are used as given.
    if (string.IsNullOrWhiteSpace(BuildInfo.RawChannel) || BuildInfo.RawChannel.Equals(ResourceTextDecoder.DecodeText("", 57760), StringComparison.OrdinalIgnoreCase) || BuildInfo.RawChannel.Equals(ResourceTextDecoder.DecodeText("", 62625), StringComparison.OrdinalIgnoreCase) || BuildInfo.RawChannel.StartsWith(ResourceTextDecoder.DecodeText("", 57945), StringComparison.OrdinalIgnoreCase))
    {
      BuildInfo.Channel = ResourceTextDecoder.DecodeText("", 62565);
    }
    else
      BuildInfo.Channel = BuildInfo.RawChannel;
  }

  /// <summary>
  /// The channel suffix is added only when Channel differs from one listed value by ordinal,
  /// case-sensitive comparison; otherwise the four numbers stand alone.
  /// </summary>
  internal static string FormatVersion() => BuildInfo.MajorVersion.ToString() + ResourceTextDecoder.DecodeText("", 61328) + BuildInfo.MinorVersion.ToString() + ResourceTextDecoder.DecodeText("", 61328) + BuildInfo.BuildNumber.ToString() + ResourceTextDecoder.DecodeText("", 61328) + BuildInfo.Revision.ToString() + (!BuildInfo.Channel.Equals(ResourceTextDecoder.DecodeText("", 61100)) ? ResourceTextDecoder.DecodeText("", 62699) + BuildInfo.Channel + ResourceTextDecoder.DecodeText("", 61325) : "");
}
