/*
 * Starts and closes browser popup windows for the current session. Show launches the configured
 * browser with command-line switches built from its arguments. Close kills the chrome_app
 * processes that run in the same session as this process.
 */
using System;
using System.Diagnostics;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using AgentConfiguration = Galdezo.Agent.Config.Configuration;

namespace Galdezo.UserHost
{
    /// <summary>
    /// Shows and close browser popups
    /// </summary>
    public static class BrowserPopups
    {
        /// <summary>
        /// Read once at class initialization and compared against each process in Close.
        /// </summary>
        private static readonly int sessionId = Process
            .GetCurrentProcess()
            .GetSessionId();

        private static int SessionId
        {
            get { return sessionId; }
        }

        #region Public Methods

        public static bool Show(Uri uri, string target, bool hidden, int closeAfter)
        {
            var processStartInfo =
                new ProcessStartInfo(AgentConfiguration.BrowserPath);
            {
                // ArgumentList passes each item as a separate argument, so a URI or target
                // containing spaces needs no quoting.
                processStartInfo.ArgumentList.Add("/open");
                processStartInfo.ArgumentList.Add(uri.ToString());
            }

            if (target != null)
            {
                processStartInfo.ArgumentList.Add("/target");
                processStartInfo.ArgumentList.Add(target);
            }

            if (hidden) processStartInfo.ArgumentList.Add("/hidden");

            // Zero leaves the switch out; for example, 30 adds /close-after 30.
            if (closeAfter != 0)
            {
                processStartInfo.ArgumentList.Add("/close-after");
                processStartInfo.ArgumentList.Add("" + closeAfter);
            }


            Process? browser = Process.Start(processStartInfo);

            // False only when Process.Start returns no process object.
            return browser != null;
        }

        public static void Close()
        {
            try
            {
                var processes = Process.GetProcessesByName("chrome_app");

                for (var i = 0; i < processes.Length; i++)
                {
                    Process process = processes[i];

                    // Only processes in this session with a readable main module are killed, and
                    // any error is ignored.
                    if (process.GetSessionId() == SessionId)
                        if (process.MainModule != null) process.Kill();
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
