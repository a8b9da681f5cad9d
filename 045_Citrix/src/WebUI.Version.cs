/// <summary>
/// Holds fixed version numbers and builds a version string. The static constructor sets
/// EffectiveValue to CustomValue unless it is blank, "local", "staging" or starts with "tag"
/// (ignoring case), else "Citrix". Describe adds a suffix only for other values; with empty
/// CustomValue it returns "4.2.3735.5913".
/// </summary>
internal static class VersionInfo
{
	internal static int MajorVersion = 4;
	internal static int MinorVersion = 2;
	internal static int BuildNumber = 3735;
	internal static int Revision = 5913;
	internal static string CustomValue = "";
	internal static string EffectiveValue = "Citrix";
	static VersionInfo()
	{
		if (!string.IsNullOrWhiteSpace(CustomValue) && !CustomValue.Equals("local", System.StringComparison.OrdinalIgnoreCase) && !CustomValue.Equals("staging", System.StringComparison.OrdinalIgnoreCase) && !CustomValue.StartsWith("tag", System.StringComparison.OrdinalIgnoreCase)) {
			EffectiveValue = CustomValue;
		}
		else {
			EffectiveValue = "Citrix";
		}
	}
	internal static string Describe()
	{
		return MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString() + ((!EffectiveValue.Equals("Citrix")) ? ("-" + EffectiveValue + "-Citrix-MobileUI") : "");
	}
}
