/*
 * Exposes the assembly's version parts as fields, alongside an edition and its display label. The
 * static constructor derives the label once, and Describe joins the parts, adding the label only
 * when it differs from a fixed value.
 */
using System.Reflection;

[assembly: AssemblyVersion("3.10.3573.5871")]
[assembly: AssemblyFileVersion("3.10.3573.5871")]

internal static class BuildInfo
{
	internal static int MajorVersion = 3;
	
	internal static int MinorVersion = 10;
	
	internal static int BuildNumber = 3573;
	
	internal static int Revision = 5871;
	
	internal static string Edition = i.cw("", 61793);
	
	internal static string EditionLabel = i.cw("", 58554);
	
	static BuildInfo()
	{
		// A blank edition, either of the two listed values, or the listed prefix keeps the initial
		// label; any other edition becomes the label itself.
		if (string.IsNullOrWhiteSpace(Edition) ||
			Edition.Equals(i.cw("", 61142), System.StringComparison.OrdinalIgnoreCase) ||
			Edition.Equals(i.cw("", 61744), System.StringComparison.OrdinalIgnoreCase) ||
			Edition.StartsWith(i.cw("", 58308), System.StringComparison.OrdinalIgnoreCase))
		{
			EditionLabel = i.cw("", 58554);
		}
		else
		{
			EditionLabel = Edition;
		}
	}
	
	internal static string Describe() => MajorVersion + i.cw("", 63040) + MinorVersion + i.cw("", 63040) + BuildNumber + i.cw("", 63040) + Revision + (!EditionLabel.Equals(i.cw("", 62440)) ? i.cw("", 58652) + EditionLabel + i.cw("", 58467) : "");
}
