namespace Galdezo.Agent.Config
{
    /// <summary>
    /// The texts the agent writes to its log and shows as task progress while it refreshes its zone.
    /// </summary>
    public static class Locale
    {
        public const string AgentRefreshText = "Refreshing zone";
        public const string AgentPrecacheOnly = "Refreshing from the local cache only";
        public const string AgentRefreshFailedUsingCache = "Refresh from the server failed, using the local cache";
        public const string AgentRefreshFailedToAuthenticateDeviceUsingCache = "The server could not be reached or the device not authenticated, using the local cache";
        public const string AgentRefreshDeviceIdentityResolved = "Device identity resolved";
        public const string AgentRefreshAgentNotAuthenticatedStdRegistration = "The agent is not authenticated and registers by user login, using the local cache";
        public const string AgentRefreshAgentRegistrationNoUser = "Agent registration needs a logged in user";
        public const string AgentRefreshAuthenticateByDevice = "Refreshing with the user's workspace token";
        public const string AgentRefreshAuthenticateByUser = "Refreshing with the device token";
        public const string AgentRefreshNotAuthenticated = "The device is no longer authenticated, registering again";
        public const string AgentRefreshMissingDeviceID = "The server does not know the device, registering again";
        public const string AgentRefreshRegistrationRequired = "The zone requires registration";
        public const string AgentRefreshLoginRequired = "The zone requires a login";
        public const string AgentRefreshNoTriggers = "No triggers to start after the refresh";
        public const string AgentRefreshStartDefered = "Starting the triggers deferred until after the refresh";
        public const string AgentRefreshStartedDefered = "Started the deferred triggers";
    }
}
