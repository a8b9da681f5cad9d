/// <summary>
/// Helper for the satellite's hidden strings: hands the hidden value on as it is.
/// </summary>
internal static class ObfuscatedStrings
{
    internal static string Decode(string value, int key)
    {
        return value;
    }
}
