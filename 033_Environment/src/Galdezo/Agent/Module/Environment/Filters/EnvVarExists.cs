/*
 * Filter that answers whether a named variable exists after the name has been expanded. The
 * agent's process block is checked first on every platform. On Windows the user and machine scopes
 * are checked next. On macOS the answer depends on whether `printenv` prints anything. Any
 * exception, including the one thrown on an unsupported platform, is caught and yields false.
 */
namespace Galdezo.Agent.Module.Environment.Filters;
using Galdezo.Agent.Shared;
using System.Diagnostics;
public sealed class EnvVarExists : FilterHandler<EnvVarExists.Data> {
    public sealed class Data : ContextData {
        public string Name { get; init; }
        public Data() {}
    }
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context) {
        yield return new FilterContextHandler(context.Filter.Context, (FilterExecuteContext ctx) => {
            string name = ctx.Variables.Parse(ctx, ctx.Data.Name);
            try {
                // Checking the process first means a variable set earlier by EnvVarSet in this
                // agent counts as existing.
                if (System.Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process) != null) {return true;}
                if (OperatingSystem.IsWindows()) {
                    if (System.Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User) != null) {return true;}
                    if (System.Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine) != null) {return true;}
                }
                else if (OperatingSystem.IsMacOS()) {
                    var process = Process.Start(new ProcessStartInfo("/usr/bin/env") {
                        UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                        ArgumentList = { "printenv", name }
                    }) ?? throw new Exception();
                    // printenv prints nothing for an unset name, so a null first line means
                    // absent. Reading before WaitForExit stops a full output pipe from stalling
                    // the child.
                    var line = process.StandardOutput.ReadLine();
                    using (process) { process.WaitForExit(); }
                    return line != null;
                }
                else {throw new PlatformNotSupportedException();}
                // Reached only on Windows, when neither the user nor the machine scope holds the
                // name.
                return false;
            }
            catch {return false;}
        });
    }
}
