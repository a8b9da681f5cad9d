/*
 * Stops the first running process whose name matches the configured name, in the action's own
 * context. The name is expanded and cut to a bare file name, and only an ".exe" extension is
 * dropped. On Windows, user and elevated-user actions only look at processes in the current user
 * session. On macOS the main module name is compared, with the process name as fallback. On other
 * platforms no process is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Vfs;
using CmdLine = Galdezo.Common.CmdLine;

namespace Galdezo.Agent.Module.Process.Actions;

public sealed class ProcessStop : ActionHandler<ProcessStop.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context, delegate(ActionExecuteContext context)
        {
            string processName = context.Variables.Parse(context, context.Data.Name);
            // Example: "C:\Apps\tool.exe" becomes "tool", matching ProcessName on Windows, while
            // "tool.bin" stays "tool.bin".
            if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                processName = VfsEntry.GetFileNameWithoutExtension(processName);
            }
            else
            {
                processName = VfsEntry.GetFileName(processName);
            }
            System.Diagnostics.Process? process = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (System.Diagnostics.Process candidate in System.Diagnostics.Process.GetProcesses())
                {
                    // Other contexts, or a missing user session, make every process a candidate.
                    if ((context.Action.Context != ActionContext.User && context.Action.Context != ActionContext.ElevatedUser) || context.Environment.UserSession == null || ProcessExtensions.GetSessionId(candidate) == context.Environment.UserSession.ID)
                    {
                        _ = candidate.ProcessName;
                        if (string.Equals(processName, candidate.ProcessName, StringComparison.OrdinalIgnoreCase))
                        {
                            process = candidate;
                            break;
                        }
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                foreach (System.Diagnostics.Process candidate in System.Diagnostics.Process.GetProcesses())
                {
                    // With a user session, processes with empty names are skipped.
                    if (context.Environment.UserSession == null || !string.IsNullOrEmpty(candidate.ProcessName))
                    {
                        string moduleName;
                        try
                        {
                            // Reading MainModule can throw for processes the agent cannot inspect,
                            // so the catch falls back to ProcessName.
                            moduleName = candidate.MainModule?.ModuleName ?? candidate.ProcessName;
                        }
                        catch
                        {
                            moduleName = candidate.ProcessName;
                        }
                        if (string.Equals(processName, moduleName, StringComparison.OrdinalIgnoreCase))
                        {
                            process = candidate;
                            break;
                        }
                    }
                }
            }
            // A found process that has not exited is killed. The wait is capped at 20000 ms, and a
            // wait error is only logged as a warning.
            if (process?.HasExited == false)
            {
                process.Kill();
                try
                {
                    process.WaitForExit(20000);
                }
                catch
                {
                    LogManager.Write(LogLevel.Warning, $"Could not wait for process on id {process.Id} to exit.");
                }
            }
        });
    }

    public sealed class Data : ContextData
    {
        public string Name { get; init; } = null!;
    }
}
