namespace Galdezo.UserHost.Properties
{
    /// <summary>
    /// The user host's texts and settings.
    /// </summary>
    internal static class Resources
    {
        internal const string HeaderNameProtocolVersion = "Galdezo-Protocol-Version";
        internal const string FormCaption = "Galdezo";
        internal const string LoadScreenContent = "<html><body></body></html>";
        internal const string FailedToSaveClientConfiguration = "Failed to save the client configuration.";
        internal const string ZoneUriNotSet = "Zone URI is not set.";
        internal const string WebWindowAlreadyReferencingAuthenticationUri = "Web window already shows the zone.";

        // Offline, the launcher page comes from the agent on this machine.
        internal const string ZoneScheme = "http";
        internal const string ZoneHostForScheme = "localhost:180";
        internal const string ZoneHostDefault = "localhost";
    }
}
