using System;
using System.Collections.Generic;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// SQL templates by entity. The template files are not in the repo, so each template is
    /// empty and the statements cut from it are empty too.
    /// </summary>
    internal static class SchemaUtilities
    {
        internal static readonly Dictionary<string, string> SqlTemplates = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["EntityAttributes"] = string.Empty,
        };

        /// <summary>
        /// The part of <paramref name="template"/> between the markers <paramref name="start"/>
        /// and <paramref name="end"/>; empty when a marker is missing.
        /// </summary>
        internal static string Split_KHTQVVNDBTYZPE(this string template, ParseMode mode, string start, string end)
        {
            var from = template.IndexOf(start, StringComparison.Ordinal);
            if (from < 0)
                return string.Empty;
            from += start.Length;
            var to = template.IndexOf(end, from, StringComparison.Ordinal);
            return to < 0 ? string.Empty : template.Substring(from, to - from);
        }
    }

    internal enum ParseMode
    {
        /// <summary>Take the text after the start marker, up to the end marker.</summary>
        SliceAfterPrefix,
    }
}
