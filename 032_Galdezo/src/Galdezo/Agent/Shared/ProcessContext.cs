using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// The local process that called the agent: its id, session, name and path, whether it is trusted,
/// and the window that prompts shown on its behalf are owned by.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class ProcessContext
{
    [JsonProperty] public int ID { get; set; }
    [JsonProperty] public int SessionId { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Name { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Path { get; set; }
    [JsonProperty] public bool Trusted { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public ulong? WindowHandle { get; set; }

    /// <summary>
    /// Guards refreshing <see cref="WindowHandle"/>.
    /// </summary>
    public object WindowHandleLock { get; } = new();
}
