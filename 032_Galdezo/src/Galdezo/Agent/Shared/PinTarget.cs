namespace Galdezo.Agent.Shared;

/// <summary>
/// MacDesktop is the only non-Windows target.
/// </summary>
public enum PinTarget
{
    Custom,
    Desktop,
    Start,
    Taskbar,
    MacDesktop
}
