namespace Galdezo.Agent.Shared.ScriptManager;

/// <summary>
/// A script a script host is asked about, matched by its type before anything runs.
/// </summary>
public sealed class MatchScript
{
}
