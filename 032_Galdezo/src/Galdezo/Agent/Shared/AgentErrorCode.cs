namespace Galdezo.Agent.Shared;

/// <summary>
/// Contains a range of client execute error codes.
/// </summary>
public enum AgentErrorCode
{
    /// <summary>
    /// Codes are grouped in ranges. Values 100 to 199 cover per-package actions.
    /// </summary>
    UnexpectedError = 0,

    FailedToDistribute = 100,
    FailedToInstall = 110,
    FailedToLaunch = 130,
    FailedToRepair = 140,
    FailedToUninstall = 160,

    FailedToDeploy = 200,
}
