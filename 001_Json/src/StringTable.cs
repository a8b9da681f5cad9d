/// <summary>
/// Hands on the part's hidden strings as they are (they are not decoded).
/// </summary>
internal static class StringTable
{
    internal static string kt(string value, int key) => value;
}
