/*
 * Removes a named environment variable when an action runs, yielding one context handler that
 * first expands the name through the context's variable parser. Windows clears it at machine scope
 * for device context and user scope otherwise; macOS runs launchctl unsetenv; other platforms
 * throw PlatformNotSupportedException. Both supported paths then clear the current process's copy
 * too.
 */
using System.Runtime.InteropServices;

using Agnosia;

using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Environment.Actions;

public sealed class EnvVarUnset : ActionHandler<EnvVarSet.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context, c =>
        {
            var envVar = c.Variables.Parse(c, c.Data.Name);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A null value deletes the variable at the chosen target.
                System.Environment.SetEnvironmentVariable(envVar, null, c.Action.Context switch
                {
                    ActionContext.Device => EnvironmentVariableTarget.Machine,
                    _ => EnvironmentVariableTarget.User,
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var prc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("launchctl")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    ArgumentList =
                    {
                        "unsetenv",
                        envVar,
                    },
                });

                // Process.Start can return null when no process is started, which is treated as
                // failure.
                if (prc is null)
                {
                    throw new Exception(AES.Decrypt("bKF+8ZZfhPGUQYHlRYs="));
                }

                using (prc)
                {
                    prc.WaitForExit();
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            // Machine, user and launchctl changes leave this running process's environment
            // untouched, so it is cleared separately.
            System.Environment.SetEnvironmentVariable(envVar, null, EnvironmentVariableTarget.Process);
        });
    }

    public sealed class Data : ContextData
    {
        public required string Name { get; init; }
    }
}
