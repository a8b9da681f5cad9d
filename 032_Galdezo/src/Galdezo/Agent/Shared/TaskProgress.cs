using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// Snapshot of a task's progress, handed from the agent to the shell and polled by its id.
/// </summary>
[JsonObject(MemberSerialization.OptOut)]
public sealed class TaskProgress
{
    public Guid ID { get; set; }
    public TaskProgressState State { get; set; }
    public string? Name { get; set; }
    public string? Title { get; set; }
    public string? Action { get; set; }
    public byte Progress { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Hidden { get; set; }
    public Dictionary<string, object>? Result { get; set; }
}
