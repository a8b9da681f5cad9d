/// <summary>
/// Builds a dotted version string from four version numbers plus a suffix. The static constructor
/// resolves the suffix once, falling back to "develop" when the configured value is blank or
/// matches one of the listed patterns.
/// </summary>
internal static class BuildInfo
{
  internal static int MajorVersion     =  4;
  internal static int MinorVersion     =  2;
  internal static int BuildNumber      = 3735;
  internal static int Revision         = 5913;
  internal static string ConfiguredValue = @"";
  internal static string ResolvedValue   = @"develop";

  static BuildInfo()
  {
	if (string.IsNullOrWhiteSpace(ConfiguredValue) || ConfiguredValue.Equals("$Format:%H$", StringComparison.OrdinalIgnoreCase) || ConfiguredValue.Equals("%H", StringComparison.OrdinalIgnoreCase) || ConfiguredValue.StartsWith("$Format:%H", StringComparison.OrdinalIgnoreCase))
	{
		ResolvedValue = @"develop";
		return;
	}

    ResolvedValue = ConfiguredValue;
  }
  
  /// <summary>
  /// With the current fields this yields "4.2.3735.5913-develop"; an empty resolved value leaves
  /// out the dash.
  /// </summary>
  internal static string ToVersionString() => $"{BuildInfo.MajorVersion.ToString()}.{BuildInfo.MinorVersion.ToString()}.{BuildInfo.BuildNumber.ToString()}.{BuildInfo.Revision.ToString()}{(!BuildInfo.ResolvedValue.Equals("") ? (string)$"-{BuildInfo.ResolvedValue}" : "")}";
}
