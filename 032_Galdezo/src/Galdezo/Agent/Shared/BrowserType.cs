namespace Galdezo.Agent.Shared;

/// <summary>
/// Numeric values may be stored or sent elsewhere, so existing numbers must stay fixed.
/// </summary>
public enum BrowserType
{
    /// <summary>
    /// The default browser.
    /// </summary>
    Default = 0,
    InternetExplorer = 1,

    /// <summary>
    /// Firefox.
    /// </summary>
    Firefox = 2,

    /// <summary>
    /// Chrome browser.
    /// </summary>
    Chrome = 3,

    /// <summary>
    /// Opera browser.
    /// </summary>
    Opera = 4,
    Edge = 5,
    Safari = 6,

    /// <summary>
    /// Kept apart at 99 so that new browser values can be added below it.
    /// </summary>
    Galdezo = 99
}
