using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// Where an action writes a result: the variable name (may hold variables), how the value is trimmed,
/// its sensitivity, and whether it is appended to the current value.
/// </summary>
[JsonObject(MemberSerialization.OptOut)]
public sealed class VariableOutput
{
    public string? Name { get; init; }
    public VariableTrim Trim { get; init; }
    public VariableSensitivity Sensitivity { get; init; }
    public bool Append { get; init; }
}
