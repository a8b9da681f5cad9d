/*
 * Holds the assembly's version numbers and a display label, and formats them as one string using
 * separators obtained from ResourceStringDecoder.
 */
using System.Reflection;

[assembly: AssemblyVersion("4.2.3735.5913")]
internal static class VersionInfo
{
	internal static int Major;

	internal static int Minor;

	internal static int Build;

	internal static int Revision;

	internal static string ConfiguredLabel;

	internal static string Label;

	static VersionInfo()
	{
		Major = 4;
		Minor = 2;
		Build = 3735;
		Revision = 5913;
		ConfiguredLabel = "";
		Label = ResourceStringDecoder.DecodeString("", 59634);
		// The configured label is used only when it is non-blank, equals neither of two decoded
		// values and does not start with a third, all compared ignoring case; otherwise the
		// decoded default label is kept.
		if(string.IsNullOrWhiteSpace(ConfiguredLabel) || ConfiguredLabel.Equals(ResourceStringDecoder.DecodeString("", 57983),System.StringComparison.OrdinalIgnoreCase) || ConfiguredLabel.Equals(ResourceStringDecoder.DecodeString("", 62597),System.StringComparison.OrdinalIgnoreCase) || ConfiguredLabel.StartsWith(ResourceStringDecoder.DecodeString("", 57932),System.StringComparison.OrdinalIgnoreCase))
		{
			Label=ResourceStringDecoder.DecodeString("", 59634);
			return;
		}
		Label=ConfiguredLabel;
	}

	internal static string FormatVersion()
	{
		// The label, wrapped in two decoded strings, is appended only when it differs from one
		// decoded value.
		return Major.ToString()+ResourceStringDecoder.DecodeString("", 58263)+Minor.ToString()+ResourceStringDecoder.DecodeString("", 58263)+Build.ToString()+ResourceStringDecoder.DecodeString("", 58263)+Revision.ToString()+(!Label.Equals(ResourceStringDecoder.DecodeString("", 59684))?ResourceStringDecoder.DecodeString("", 57659)+Label+ResourceStringDecoder.DecodeString("", 61976):"");
	}
}
