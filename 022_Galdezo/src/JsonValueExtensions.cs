using Galdezo.Json;

internal static class JsonValueExtensions
{
    /// <summary>
    /// Escapes the text for use inside a quoted JSON (or script) string.
    /// </summary>
    internal static string EscapeJsonValue(this string value)
    {
        using StringWriter writer = new StringWriter();
        JsonSerializer.EscapeString(writer, value);
        return writer.ToString();
    }
}
