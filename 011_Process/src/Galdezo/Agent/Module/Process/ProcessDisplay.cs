/*
 * Window modes for a started script; ScriptStart captures output only when Hidden.
 */
namespace Galdezo.Agent.Module.Process;

public enum ProcessDisplay
{
    Normal,
    Hidden,
    Minimized,
    Maximized
}
