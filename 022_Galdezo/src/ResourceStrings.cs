/// <summary>
/// The user host's hidden texts: handed on as they are.
/// </summary>
internal static class ResourceStrings
{
    internal static string lw(string text, int key)
    {
        return text;
    }
}
