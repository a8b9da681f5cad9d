/*
 * Lets page script in a managed window close that window: a "close" command is passed to
 * WindowManager.CloseWindow and any other command is ignored.
 */
using System.Collections.Generic;
using Galdezo.WebWindow;

internal sealed class WindowCloseBridge : Galdezo.WebWindow.BaseExternalJS
{
    private readonly WindowManager.ManagedWindow m_windowInfo;

    internal WindowCloseBridge(WindowManager.ManagedWindow windowInfo) : base(windowInfo.Window!)
    {
        m_windowInfo = windowInfo;
    }

    protected override void ProcessCommand(string command, Dictionary<string, object> jsonObject)
    {
        if (command == "close")
        {
            WindowManager.CloseWindow(m_windowInfo);
        }
    }
}
