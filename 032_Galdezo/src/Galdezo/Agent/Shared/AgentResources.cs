namespace Galdezo.Agent.Shared
{
    /// <summary>
    /// The texts handlers show or throw, grouped by area (<see cref="HandlerExecuteContext.Resource"/>).
    /// </summary>
    public sealed class AgentResources
    {
        public static AgentResources Default { get; } = new();

        public AgentTexts Agent { get; } = new();

        public ProcessTexts Process { get; } = new();

        public sealed class AgentTexts
        {
            public string DefaultContextName => "Galdezo";
            public string CancelOptionMessage => "The user cancelled the action.";
        }

        public sealed class ProcessTexts
        {
            public string TokenErrorMessage => "Could not open the process token.";
            public string PrivilegeErrorMessage => "Could not look up the shutdown privilege.";
            public string TokenAdjustmentMessage => "Could not enable the shutdown privilege.";
            public string UnsupportedPlatformMessage => "This action is not supported on this platform.";
        }
    }
}
