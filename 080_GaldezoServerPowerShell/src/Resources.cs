namespace Galdezo.Server.PowerShell
{
    /// <summary>
    /// Messages of the module's errors.
    /// </summary>
    internal static class Resources
    {
        internal const string NoEntityAttributes = "The entity has no attributes.";
        internal const string EntityUnsupported = "Entity";
    }
}
