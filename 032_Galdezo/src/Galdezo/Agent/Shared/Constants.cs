namespace Galdezo.Agent.Shared;

/// <summary>
/// Names the agent and its server share.
/// </summary>
public static class Constants
{
    /// <summary>The type of the remote task that makes the agent refresh its zone.</summary>
    public const string TaskAgentRefresh = "package-refresh";
}
