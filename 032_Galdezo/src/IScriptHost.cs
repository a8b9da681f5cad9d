using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.ScriptManager;

/// <summary>
/// Lets script execution be checked and gated per script type before anything runs.
/// </summary>
internal interface IScriptHost
{
    internal bool CanRunScript(ScriptType type, string path, string arguments = null);
    internal bool CanRunScript(ScriptType type, MatchScript script);

    internal bool ShouldRunScript(ScriptType type, string path, string arguments = null);
    internal void SetScriptState(bool enabled, bool completed);
}
