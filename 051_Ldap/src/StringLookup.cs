/// <summary>
/// Hands on the part's hidden strings as they are (they are not decoded).
/// </summary>
internal static class StringLookup
{
	internal static string LookupString(string value, int key) => value;
}
