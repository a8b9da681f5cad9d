namespace Galdezo.Agent.Browser;

/// <summary>
/// Names the browser popup is started with.
/// </summary>
internal static class Constants
{
    /// <summary>
    /// Command line arguments: "/open url", "/target name", "/hidden", "/close-after seconds",
    /// "/trusted-schemes list", "/no-trust", "/devtools".
    /// </summary>
    internal static class WebWindow
    {
        internal const string Url = "open";
        internal const string Target = "target";
        internal const string Hidden = "hidden";
        internal const string CloseAfter = "close-after";
        internal const string TrustedSchemes = "trusted-schemes";
        internal const string DisableSchemes = "no-trust";
        internal const string DevTools = "devtools";
    }
}
