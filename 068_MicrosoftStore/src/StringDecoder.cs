/// <summary>
///   The part's hidden strings stay hidden: each call hands its string argument on as it is.
/// </summary>
internal static class StringDecoder
{
    internal static string Decode(string text, int seed) => text;
}
