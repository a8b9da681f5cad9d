namespace Galdezo.Rest
{
    public enum RestTokenType
    {
        /// <summary>
        /// (
        /// </summary>
        ParenthesesOpen,
        /// <summary>
        /// )
        /// </summary>
        ParenthesesClose,
        /// <summary>
        /// '='
        /// </summary>
        Is,
        /// <summary>
        /// ','
        /// </summary>
        Comma,
        /// <summary>
        /// ':'
        /// </summary>
        Colon,
        /// <summary>
        /// ';'
        /// </summary>
        Semicolon,
        /// <summary>
        /// '(true|false)'
        /// </summary>
        Boolean,
        /// <summary>
        /// My amazing \\par \par value
        /// </summary>
        String,
        /// <summary>
        /// "My amazing \\par \par value"
        /// </summary>
        DoubleQuotedString,
        /// <summary>
        /// myvalue
        /// </summary>
        Literal,
        /// <summary>
        ///     '\'
        /// </summary>
        Backslash,
        /// <summary>
        ///     '*'
        /// </summary>
        Asterisk,
        /// <summary>
        /// No summary here or below; the grammar for these token forms is defined by the tokenizer,
        /// not this enum.
        /// </summary>
        Null,
        Number,
        DecimalNumber,
        Date,
        Time,
        DateTime,
        Guid,
        /// <summary>
        /// End of input, so a parser can stop without checking the source length itself.
        /// </summary>
        EOS,
    }
    /// <summary>
    /// Level of metadata a data-service response carries, from none up to full.
    /// </summary>
    public enum ODataMetadata
    {
        /// <summary>
        /// The standard parameter
        /// </summary>
        Default,
        /// <summary>
        /// Unlike Default, this asks explicitly for no metadata.
        /// </summary>
        None,
        Minimal,
        Full,
    }
}
