namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The kind of input an <see cref="Option"/> asks for.
    /// </summary>
    public enum OptionType
    {
        /// <summary>
        /// A text, see <see cref="Option.Placeholder"/> and <see cref="Option.Validate"/>.
        /// </summary>
        Text,

        /// <summary>
        /// A check box, see <see cref="Option.Checked"/>.
        /// </summary>
        Checkbox,

        /// <summary>
        /// A choice from <see cref="Option.Items"/>.
        /// </summary>
        Select
    }
}
