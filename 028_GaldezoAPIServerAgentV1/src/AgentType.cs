namespace Galdezo.API.ServerAgent.V1
{
    /// <summary>The kind of agent that sends a refresh.</summary>
    public enum AgentType
    {
        Windows = 0,
        Managed = 1,
        Zone = 2
    }
}
