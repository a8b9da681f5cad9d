namespace Galdezo.Deploy
{
    /// <summary>
    /// The library's message texts. Their resource is not in the tree: each hands on its key.
    /// </summary>
    internal static class I18n
    {
        internal static string UnknownHandler => nameof(UnknownHandler);
    }
}
