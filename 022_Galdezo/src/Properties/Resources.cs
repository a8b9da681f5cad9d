namespace Galdezo.UserHost.Properties
{
    /// <summary>
    /// The user host's texts and settings. Their resource is not in the tree: each hands on its key, so
    /// the offline launcher address (ZoneScheme, ZoneHostForScheme, ZoneHostDefault) stays hidden.
    /// </summary>
    internal static class Resources
    {
        internal const string HeaderNameProtocolVersion = nameof(HeaderNameProtocolVersion);
        internal const string FormCaption = nameof(FormCaption);
        internal const string LoadScreenContent = nameof(LoadScreenContent);
        internal const string FailedToSaveClientConfiguration = nameof(FailedToSaveClientConfiguration);
        internal const string ZoneUriNotSet = nameof(ZoneUriNotSet);
        internal const string WebWindowAlreadyReferencingAuthenticationUri = nameof(WebWindowAlreadyReferencingAuthenticationUri);

        internal const string ZoneScheme = nameof(ZoneScheme);
        internal const string ZoneHostForScheme = nameof(ZoneHostForScheme);
        internal const string ZoneHostDefault = nameof(ZoneHostDefault);
    }
}
