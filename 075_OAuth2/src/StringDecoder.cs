/// <summary>
/// Hands on the part's hidden strings as they are (they are not decoded).
/// </summary>
internal static class StringDecoder
{
	internal static string Decode(string value, int key) => value;
}
