/// <summary>
///   The part's hidden strings stay hidden: each call hands its string argument on as it is.
/// </summary>
internal static class StringResolver
{
    internal static string GetString(string text, int seed) => text;
}
