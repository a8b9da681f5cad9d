/// <summary>
/// Helper for the satellite's hidden strings: hands the hidden value on as it is.
/// </summary>
internal static class StringHasher
{
    internal static string Unhash(string value, int key = 0)
    {
        return value;
    }
}
