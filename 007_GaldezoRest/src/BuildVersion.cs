/// <summary>
/// Builds the version text for the program. A static constructor sets Label. It keeps a
/// string-table value when RawLabel is blank, "DEV" or "0", or starts with "dev-", ignoring case,
/// and uses RawLabel otherwise. Format joins the four numbers with dots, giving 4.2.3735.5913 here.
/// It then adds Label between two more table strings, unless Label equals another table string.
/// </summary>
static class BuildVersion
{
  internal static int Major = 4;
  internal static int Minor = 2;
  internal static int Build = 3735;
  internal static int Revision = 5913;
  internal static string RawLabel = "";
  internal static string Label;
  static BuildVersion()
  {
    Label = StringTable.tt("", 63270);
    if (string.IsNullOrWhiteSpace(RawLabel)
      || "DEV".Equals(RawLabel, System.StringComparison.OrdinalIgnoreCase)
      || "0".Equals(RawLabel, System.StringComparison.OrdinalIgnoreCase)
      || RawLabel.StartsWith("dev-", System.StringComparison.OrdinalIgnoreCase)) 
    {
      Label = StringTable.tt("", 63270);
      return;
    }
    Label = RawLabel;
  }
  internal static string Format()
  {
    return Major.ToString() +
      "." +
      Minor.ToString() +
      "." +
      Build.ToString() +
      "." +
      Revision.ToString() 
      + (!Label.Equals(StringTable.tt("", 61839))
        ? StringTable.tt("", 61287) + Label +
          StringTable.tt("", 58208) : "");
  }
}
