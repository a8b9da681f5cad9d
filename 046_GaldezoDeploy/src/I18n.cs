namespace Galdezo.Deploy
{
    /// <summary>
    /// The library's message texts.
    /// </summary>
    internal static class I18n
    {
        internal static string UnknownHandler => "Unknown handler '{0}'.";
    }
}
