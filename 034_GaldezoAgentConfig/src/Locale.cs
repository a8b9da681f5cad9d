namespace Galdezo.Agent.Config
{
    /// <summary>
    /// The texts the agent writes to its log and shows as task progress while it refreshes its zone.
    /// Their resource is not in the tree: each hands on its key.
    /// </summary>
    public static class Locale
    {
        public const string AgentRefreshText = nameof(AgentRefreshText);
        public const string AgentPrecacheOnly = nameof(AgentPrecacheOnly);
        public const string AgentRefreshFailedUsingCache = nameof(AgentRefreshFailedUsingCache);
        public const string AgentRefreshFailedToAuthenticateDeviceUsingCache = nameof(AgentRefreshFailedToAuthenticateDeviceUsingCache);
        public const string AgentRefreshDeviceIdentityResolved = nameof(AgentRefreshDeviceIdentityResolved);
        public const string AgentRefreshAgentNotAuthenticatedStdRegistration = nameof(AgentRefreshAgentNotAuthenticatedStdRegistration);
        public const string AgentRefreshAgentRegistrationNoUser = nameof(AgentRefreshAgentRegistrationNoUser);
        public const string AgentRefreshAuthenticateByDevice = nameof(AgentRefreshAuthenticateByDevice);
        public const string AgentRefreshAuthenticateByUser = nameof(AgentRefreshAuthenticateByUser);
        public const string AgentRefreshNotAuthenticated = nameof(AgentRefreshNotAuthenticated);
        public const string AgentRefreshMissingDeviceID = nameof(AgentRefreshMissingDeviceID);
        public const string AgentRefreshRegistrationRequired = nameof(AgentRefreshRegistrationRequired);
        public const string AgentRefreshLoginRequired = nameof(AgentRefreshLoginRequired);
        public const string AgentRefreshNoTriggers = nameof(AgentRefreshNoTriggers);
        public const string AgentRefreshStartDefered = nameof(AgentRefreshStartDefered);
        public const string AgentRefreshStartedDefered = nameof(AgentRefreshStartedDefered);
    }
}
