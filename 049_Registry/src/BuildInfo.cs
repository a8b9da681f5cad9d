/*
 * Holds a four-part version number and a channel label, both set once by the static constructor.
 * Channel takes Source's value only when Source is non-blank, differs from its initial literal, is
 * not "(no branch)" and does not start with "release". Describe joins the numbers with dots.
 */
using System;

internal static class BuildInfo
{
	internal static int Major;
	internal static int Minor;
	internal static int Build;
	internal static int Revision;
	internal static string Source;
	internal static string Channel;

	static BuildInfo()
	{
		Major = 3;
		Minor = 10;
		Build = 3573;
		Revision = 5871;
		Source = "%PLASTICBRANCH%";
		Channel = "%ENVIRONEMENT%";
		if (string.IsNullOrWhiteSpace(Source) || Source.Equals("%PLASTICBRANCH%", StringComparison.OrdinalIgnoreCase) || Source.Equals("(no branch)", StringComparison.OrdinalIgnoreCase) || Source.StartsWith("release", StringComparison.OrdinalIgnoreCase))
		{
			Channel = "%ENVIRONEMENT%";
			return;
		}
		Channel = Source;
	}

	internal static string Describe()
	{
		// With the numbers above and a channel of "Prod" this yields "3.10.3573.5871". Any other
		// channel appends "-" and its name, such as "3.10.3573.5871-Beta".
		return Major.ToString() + "." + Minor.ToString() + "." + Build.ToString() + "." + Revision.ToString() + ((!Channel.Equals("Prod")) ? ("-" + Channel + "") : "");
	}
}
