namespace Galdezo.Agent.Shared;

/// <summary>
/// Queued and InProgress are non-terminal. The remaining states end a task, except Suspended, which
/// may resume.
/// </summary>
public enum TaskProgressState
{
    Queued,
    InProgress,
    Success,
    Failed,
    Cancelled,
    Suspended
}
