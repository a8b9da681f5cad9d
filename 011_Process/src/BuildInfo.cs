using System;

internal static class BuildInfo
{
	internal const Int32 MajorVersion = 4;
	internal const Int32 MinorVersion = 2;
	internal const Int32 BuildNumber = 3735;
	internal const Int32 RevisionNumber = 5913;
	internal const String RequestedTag = "";

	internal static readonly String Tag;
	
	static BuildInfo()
	{
		Tag = "";

		if (String.IsNullOrWhiteSpace(RequestedTag) || RequestedTag.Equals("GENERIC", StringComparison.OrdinalIgnoreCase) || RequestedTag.Equals("LOCAL", StringComparison.OrdinalIgnoreCase) || RequestedTag.StartsWith("JENKINS", StringComparison.OrdinalIgnoreCase))
		{
			Tag = "";
			return;
		}

		Tag = RequestedTag;
	}

	internal static String BuildSummary() => MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + RevisionNumber.ToString() + (!Tag.Equals("") ? "-" + Tag + "" : "");
}
