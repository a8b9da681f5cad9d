// The decoder of 073's hidden strings (Settings.cs): the strings stay hidden, the value is handed on as it is.
internal static class Text
{
    internal static string DecodeString(string value, int key) => value;
}
