/*
 * Picks the engine that runs a script; ScriptStart defaults to Batch.
 */
namespace Galdezo.Agent.Module.Process;

public enum ScriptEngine
{
    Custom,
    Batch,
    VBScript,
    PowerShell,
    Bash,
    Zsh,
    JavaScript,
    AppleScript,
    PowerShellCore,
}
