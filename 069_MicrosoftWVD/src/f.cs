/// <summary>
///   The part's hidden strings stay hidden: each call hands its string argument on as it is.
/// </summary>
internal static class f
{
    internal static string cm(string text, int seed) => text;
}
