using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// A named value of a <see cref="VariableSet"/>; a sensitive one is masked when listed, a linked one
/// reads the <see cref="Path"/> of the linked entity (a credential's identity or password).
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class Variable
{
    public Variable(string id, string? value = null)
    {
        ID = id;
        Value = value;
    }

    public Variable(Variable other)
    {
        ID = other.ID;
        Value = other.Value;
        Sensitive = other.Sensitive;
        Path = other.Path;
        Link = other.Link;
    }

    [JsonProperty] public string ID { get; private set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Value { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)] public bool Sensitive { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Path { get; set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public EntityRef? Link { get; set; }
}
