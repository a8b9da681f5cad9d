/// <summary>
/// Asks the user host's windows to close, e.g. when the user chooses Exit.
/// </summary>
internal static class WindowManager
{
    internal static event EventHandler? OnClose;

    internal static void InvokeClose()
    {
        OnClose?.Invoke(null, EventArgs.Empty);
    }
}
