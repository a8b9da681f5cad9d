/*
 * Distinguishes a script's exit code from its output as result kinds.
 */
namespace Galdezo.Agent.Module.Process;

public enum ScriptFilterResultType
{
    ExitCode,
    Output,
}
