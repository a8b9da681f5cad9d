namespace Galdezo.UserHost.Properties
{
    /// <summary>
    /// The user host's texts and settings.
    /// </summary>
    internal static class Resources
    {
        internal const string HeaderNameProtocolVersion = "Galdezo-Protocol-Version";
    }
}
