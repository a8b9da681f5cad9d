namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the availability requirements of an environment variable value.
/// </summary>
public enum VariableSensitivity
{
    /// <summary>
    /// Depends on the current context (Process = false, other = true).
    /// </summary>
    Current = 0,

    /// <summary>
    /// Visible for the current process only.
    /// </summary>
    Disabled = 1,

    /// <summary>
    /// Visible after a process has ended.
    /// </summary>
    Enabled = 2
}
