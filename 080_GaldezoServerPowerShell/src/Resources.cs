namespace Galdezo.Server.PowerShell
{
    /// <summary>
    /// Messages of the module's errors. Their resource is not in the tree: each hands on its key.
    /// </summary>
    internal static class Resources
    {
        internal const string NoEntityAttributes = nameof(NoEntityAttributes);
        internal const string EntityUnsupported = nameof(EntityUnsupported);
    }
}
