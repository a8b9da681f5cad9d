/*
 * Builds a version text from static numbers, with optional extra text appended after a space.
 */
namespace Galdezo.Server.DAL
{
	internal static class VersionInfo
	{

		/// <summary>
		/// Example: with the numbers below and extra text X this yields "3.9.2923.5397 X"; with
		/// empty extra text nothing follows the revision.
		/// </summary>
		internal static string _version
		{
			get
			{
				return 
_major.ToString() + "." +
_minor.ToString() + "." +
_build.ToString() + "." +
_revision.ToString() +
(!_additionalinfo.Equals("") ? " " + _additionalinfo + "" : "");
			}
		}

		internal static int _major = 3;
		internal static int _minor = 9;
		internal static int _build = 2923;
		internal static int _revision = 5397;
		internal static string _build_branch = "bGlxdWl0LzMuMTU";
		/// <summary>
		/// Takes the branch text unless it is blank or starts with "g=3%" (case-insensitive), else
		/// a fixed fallback; it must stay below _build_branch, since static initializers run in
		/// textual order and it would otherwise read null.
		/// </summary>
		internal static string _additionalinfo = (string.IsNullOrWhiteSpace(_build_branch) || _build_branch.Equals("", global::System.StringComparison.OrdinalIgnoreCase) || _build_branch.Equals("", global::System.StringComparison.OrdinalIgnoreCase) || _build_branch.StartsWith("g=3%", global::System.StringComparison.OrdinalIgnoreCase)) ? "U3RhYmxl" : _build_branch;
	}
}
