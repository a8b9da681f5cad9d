namespace Galdezo.Agent.Shared;

/// <summary>
/// Order follows the device and session lifecycle. Default numbering starts at 0.
/// </summary>
public enum ScriptType
{
    Startup,
    Logon,
    Logoff,
    Shutdown
}
