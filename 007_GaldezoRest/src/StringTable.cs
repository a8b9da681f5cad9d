/// <summary>
///   The part's hidden strings stay hidden: each call hands its string argument on as it is.
/// </summary>
internal static class StringTable
{
    internal static string Get(string text, int seed) => text;

    internal static string lt(string text, int seed) => text;

    internal static string tt(string text, int seed) => text;
}

/// <summary>
///   The part's hidden strings stay hidden: each call hands its string argument on as it is.
/// </summary>
internal static class StringLookup
{
    internal static string tt(string text, int seed) => text;
}
