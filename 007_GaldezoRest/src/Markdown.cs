using Markdig;

namespace Galdezo.Markdown
{
    /// <summary>
    /// Renders the markdown the REST entries carry, as HTML or as plain text (hands on to Markdig).
    /// </summary>
    public sealed class Markdown
    {
        private readonly Markdig.MarkdownPipeline pipeline = new Markdig.MarkdownPipelineBuilder().Build();

        public string Transform(string text)
        {
            return Markdig.Markdown.ToHtml(text ?? string.Empty, pipeline);
        }

        /// <summary>
        /// Returns the text without its markdown (and, if asked, without HTML tags), trimmed if asked.
        /// </summary>
        public static string StripFormatting(string text, bool stripHtml, bool trim)
        {
            var builder = new Markdig.MarkdownPipelineBuilder();
            if (stripHtml)
                builder.DisableHtml();

            string plain = Markdig.Markdown.ToPlainText(text ?? string.Empty, builder.Build());
            return trim ? plain.Trim() : plain;
        }
    }
}
