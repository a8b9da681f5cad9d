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
            string text = context.Variables.Parse(context, context.Data.Name);
            if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                text = VfsEntry.GetFileNameWithoutExtension(text);
            }
            else
            {
                text = VfsEntry.GetFileName(text);
            }
            System.Diagnostics.Process? process = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (System.Diagnostics.Process process2 in System.Diagnostics.Process.GetProcesses())
                {
                    if ((context.Action.Context != ActionContext.User && context.Action.Context != ActionContext.ElevatedUser) || context.Environment.UserSession == null || ProcessExtensions.GetSessionId(process2) == context.Environment.UserSession.ID)
                    {
                        _ = process2.ProcessName;
                        if (string.Equals(text, process2.ProcessName, StringComparison.OrdinalIgnoreCase))
                        {
                            process = process2;
                            break;
                        }
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                foreach (System.Diagnostics.Process process3 in System.Diagnostics.Process.GetProcesses())
                {
                    if (context.Environment.UserSession == null || !string.IsNullOrEmpty(process3.ProcessName))
                    {
                        string text3;
                        try
                        {
                            text3 = process3.MainModule?.ModuleName ?? process3.ProcessName;
                        }
                        catch
                        {
                            text3 = process3.ProcessName;
                        }
                        if (string.Equals(text, text3, StringComparison.OrdinalIgnoreCase))
                        {
                            process = process3;
                            break;
                        }
                    }
                }
            }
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
