/// <summary>
///   The part's hidden strings stay hidden: each call hands its string argument on as it is.
/// </summary>
internal static class StringDecoder
{
    internal static string fb(string text, int seed) => text;
}
