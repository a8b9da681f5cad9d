/*
 * Sets an environment variable both persistently and in the agent's own process. Name and value
 * are expanded first. On Windows the variable is written to the machine or user scope, on macOS a
 * launchctl process is started and awaited, and on any other platform an exception is thrown
 * before anything is set.
 */
namespace Galdezo.Agent.Module.Environment.Actions;
using Galdezo.Agent.Shared;
using System.Diagnostics;
public sealed class EnvVarSet : ActionHandler<EnvVarSet.Data> {
    public sealed class Data : ContextData {
        public string Name { get; init; }
        public string Value { get; init; }
        public Data() {}
    }
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        // Create is an iterator, so this single handler, bound to the action's context, is built
        // only when the result is enumerated.
        yield return new ActionContextHandler(context.Action.Context, (ctx) => {
            // Only the expanded strings are written, never the raw Data values.
            string vName = ctx.Variables.Parse(ctx, ctx.Data.Name);
            string vValue = ctx.Variables.Parse(ctx, ctx.Data.Value);

            if (OperatingSystem.IsWindows()) {
                // Device-context actions write to the machine-wide scope; every other context
                // writes to the current user's scope.
                System.Environment.SetEnvironmentVariable(
                    /* Variable name  */ vName,
                    /* Variable value */ vValue,
                    /* Target         */ (ctx.Action.Context == ActionContext.Device ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.User)
                );
            }
            else if (OperatingSystem.IsMacOS()) {
                // A null from Process.Start becomes an exception, which also skips the
                // process-level set at the end.
                var process = Process.Start(new ProcessStartInfo("/usr/bin/env") {
                    UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                    ArgumentList = { "launchctl", vName, vValue }
                }) ?? throw new Exception();
                using (process) { process.WaitForExit(); }
            }
            else {throw new PlatformNotSupportedException();}
            // Set for the agent process too.
            System.Environment.SetEnvironmentVariable(vName, vValue);
        });
    }
}
