namespace Galdezo
{
    /// <summary>
    /// The satellite's exception messages. Their texts are hidden from the first commit: each one hands on the
    /// hidden value as it is, which is empty.
    /// </summary>
    internal static class ExceptionStrings
    {
        internal static string EntityNotNew => "";
        internal static string ServerNameExists => "";
        internal static string SettingNameExists => "";
    }
}
