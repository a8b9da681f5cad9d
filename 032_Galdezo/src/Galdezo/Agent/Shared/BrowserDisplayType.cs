namespace Galdezo.Agent.Shared;

/// <summary>
/// Represents a window state for the web browser.
/// </summary>
public enum BrowserDisplayType
{
    /// <summary>
    /// The default browser window state.
    /// </summary>
    Normal = 0,

    /// <summary>
    /// The hidden browser window state.
    /// </summary>
    Hidden = 1
}
