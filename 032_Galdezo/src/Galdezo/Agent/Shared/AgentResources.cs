namespace Galdezo.Agent.Shared
{
    /// <summary>
    /// The texts handlers show or throw, grouped by area (<see cref="HandlerExecuteContext.Resource"/>).
    /// Their resource is not in the tree: each hands on its key.
    /// </summary>
    public sealed class AgentResources
    {
        public static AgentResources Default { get; } = new();

        public AgentTexts Agent { get; } = new();

        public ProcessTexts Process { get; } = new();

        public sealed class AgentTexts
        {
            public string DefaultContextName => nameof(DefaultContextName);
            public string CancelOptionMessage => nameof(CancelOptionMessage);
        }

        public sealed class ProcessTexts
        {
            public string TokenErrorMessage => nameof(TokenErrorMessage);
            public string PrivilegeErrorMessage => nameof(PrivilegeErrorMessage);
            public string TokenAdjustmentMessage => nameof(TokenAdjustmentMessage);
            public string UnsupportedPlatformMessage => nameof(UnsupportedPlatformMessage);
        }
    }
}
