namespace Galdezo.Agent.BLL;

/// <summary>
/// The platform type the agent reports in its inventory (<c>PlatformInfo.Type</c>), numbered as the
/// server's device platform types.
/// </summary>
internal static class OSType
{
    internal const int Workstation = 1;
    internal const int Server = 2;
}
