/*
 * Exposes an RPC method "open" that lets another instance forward a window request, which is run
 * through WindowManager on the main window's thread.
 */
using System;
using Galdezo.Agent.Browser;
using Galdezo.Json.Rpc;

internal sealed class BrowserRpcService : RpcService
{
    [RpcMethod(Name = "open")]
    public bool Open(string url, string target, bool hidden = false, int closeAfter = 0, string[]? trustedSchemes = null)
    {
        // Invoke on main thread
        Program.MainWindow?.Invoke(() =>
        {
            WindowManager.OpenWindow(new Uri(url), target, hidden, closeAfter, trustedSchemes);
        });

        return true;
    }
}
