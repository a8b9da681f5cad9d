/*
 * Converts a value's string form by output mode: HTML renders markdown through one converter
 * created on first use and then reused, Text strips markdown formatting, and any other mode
 * returns ToString() or null.
 */
using Galdezo.Markdown;

static class ContentFormatter
{
    #region - Members -

    static object _markdown;

    #endregion

    #region - Markdown Conversion -

    internal static string Format(object obj, Galdezo.Rest.RestMarkdownOutput output)
    {
        if (output == Galdezo.Rest.RestMarkdownOutput.Html)
        {
            if (_markdown == null) _markdown = new Markdown();
            return ((Markdown)_markdown).Transform(obj?.ToString());
        }

        if (output == Galdezo.Rest.RestMarkdownOutput.Text)
        {
            return Markdown.StripFormatting(obj?.ToString(), true, true);
        }

        return obj?.ToString();
    }

    #endregion
}
