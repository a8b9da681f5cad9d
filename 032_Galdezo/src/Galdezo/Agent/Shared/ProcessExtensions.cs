using System.Diagnostics;

namespace Galdezo.Agent.Shared;

public static class ProcessExtensions
{
    /// <summary>
    /// Gets the session the process runs in (the terminal services session on Windows, the process's session elsewhere).
    /// </summary>
    public static int GetSessionId(this Process process)
    {
        return process.SessionId;
    }
}
