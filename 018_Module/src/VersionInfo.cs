using System;

internal static class VersionInfo
{
	internal static int Major;
	internal static int Minor;
	internal static int Build;
	internal static int Revision;
	internal static string RawLabel;
	internal static string Label;
	
	static VersionInfo()
	{
		Major = 4;
		Minor = 2;
		Build = 3735;
		Revision = 5913;
		RawLabel = "";
		Label = EncodedStrings.en("", 60867);

		if (string.IsNullOrWhiteSpace(RawLabel) ||
		    RawLabel.Equals(EncodedStrings.en("", 63008), StringComparison.OrdinalIgnoreCase) ||
		    RawLabel.Equals(EncodedStrings.en("", 63140), StringComparison.OrdinalIgnoreCase) ||
		    RawLabel.StartsWith(EncodedStrings.en("", 58995), StringComparison.OrdinalIgnoreCase))
		{
			Label = EncodedStrings.en("", 60867);
		}
		else
		{
			Label = RawLabel;
		}
	}

	internal static string Describe()
	{
		return Major.ToString() +
		       EncodedStrings.en("", 59082) +
		       Minor.ToString() +
		       EncodedStrings.en("", 59082) +
		       Build.ToString() +
		       EncodedStrings.en("", 59082) +
		       Revision.ToString() +
		       (!Label.Equals(EncodedStrings.en("", 58679), StringComparison.Ordinal)
			       ? EncodedStrings.en("", 61731) + Label +
			         EncodedStrings.en("", 63343)
			       : "");
	}
}
