/*
 * Entry point: reads window options from the command line, then uses a named mutex so that one
 * process owns the RPC pipe. A process that cannot take the mutex sends its options to the owner
 * through the pipe's "open" method and exits. The owner starts the listener before opening its
 * window so that forwarded requests can be served. It then waits for the main window to close,
 * stops the listener and closes every remaining window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Json.Rpc.Listeners;
using Galdezo.WebWindow;
using Galdezo.Common;

namespace Galdezo.Agent.Browser;

public sealed class Program
{
    private static RpcListener? s_listener;
    internal static Galdezo.WebWindow.WebWindow? MainWindow;

    [DllImport("libc", SetLastError = true)]
    private static extern int getuid(); // on Linux/OSX

    [STAThread]
    private static void Main()
    {
        var arguments = CmdLine.ParseArguments(true);

        // Url parameter is optional
        if (arguments.Count == 0 ||
            !arguments.TryGetValue(Constants.WebWindow.Url, out var urlArgument) ||
            !Uri.TryCreate(urlArgument, UriKind.Absolute, out var url))
        {
            url = null;
        }

        var hidden = arguments.ContainsKey(Constants.WebWindow.Hidden);

        // A missing, non-numeric or negative close delay becomes 0, which WindowManager treats as
        // no expiry.
        if (!arguments.ContainsKey(Constants.WebWindow.CloseAfter) ||
            !int.TryParse(arguments[Constants.WebWindow.CloseAfter], out var closeAfter) ||
            closeAfter < 0)
        {
            closeAfter = 0;
        }

        if (!arguments.TryGetValue(Constants.WebWindow.Target,out var target))
        {
            target = "_blank";
        }

        string[]? trustedSchemes;

        // Check if the disableSchemes parameter is present
        if (arguments.ContainsKey(Constants.WebWindow.DisableSchemes))
        {
            trustedSchemes = null;
        }
        else if (arguments.TryGetValue(Constants.WebWindow.TrustedSchemes,out var trusted) && trusted != null)
        {
            trustedSchemes = trusted.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        else
        {
            trustedSchemes = Array.Empty<string>();
        }


        var sid = Process.GetCurrentProcess().GetSessionId();

        var pipeName = $"mutex_{sid}";

        var mutexName = "Global\\GaldezoWebWindow";

        // On macOS and Linux the mutex name carries the session id, so each session gets its own
        // owner; the pipe name is per session on every platform.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            mutexName = $"Global\\.com.galdezo.univid.{sid}";
        }

        using var mutex = new Mutex(false, mutexName);

        // If the previous owner exited without releasing the mutex, WaitOne throws
        // AbandonedMutexException but this thread still gains ownership, so it continues as the
        // owner.
        try
        {
            if (mutex.WaitOne(0, true))
            {
                // Mutex acquired, proceed
            }
            else
            {
                // Another instance detected

                var client = new RpcPipeClient(pipeName);
                client.Connect(-1);
                client.Request<bool>("open", url, target, hidden, closeAfter, trustedSchemes);
                client.Disconnect();

                return;
            }
        }
        catch (AbandonedMutexException )
        {
            // Previous instance crashed; proceed
        }

        if (arguments.ContainsKey(Constants.WebWindow.DevTools))
        {
            Galdezo.WebWindow.WebWindow.DevToolsEnabled = true;
        }

        s_listener = new RpcPipeListener(pipeName, new BrowserRpcService());
        s_listener.Start();

        if (url != null)
        {
            MainWindow = WindowManager.OpenWindow(url, target, hidden, closeAfter, trustedSchemes);

            if (!hidden)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Galdezo.WebWindow.WebWindow.SetAppUsageMode(UsageMode.Background);
                }
            }

            // Blocks until the main window closes; without a URL no window is opened and shutdown
            // follows at once.
            MainWindow?.WaitForExit();
        }

        s_listener.Stop();

        WindowManager.CloseAllWindows();
    }
}
