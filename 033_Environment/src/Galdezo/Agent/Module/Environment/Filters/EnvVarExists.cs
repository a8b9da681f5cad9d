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
            string v1 = ctx.Variables.Parse(ctx, ctx.Data.Name);
            try {
                if (System.Environment.GetEnvironmentVariable(v1, EnvironmentVariableTarget.Process) != null) {return true;}
                if (OperatingSystem.IsWindows()) {
                    if (System.Environment.GetEnvironmentVariable(v1, EnvironmentVariableTarget.User) != null) {return true;}
                    if (System.Environment.GetEnvironmentVariable(v1, EnvironmentVariableTarget.Machine) != null) {return true;}
                }
                else if (OperatingSystem.IsMacOS()) {
                    var v2 = Process.Start(new ProcessStartInfo("/usr/bin/env") {
                        UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                        ArgumentList = { "printenv", v1 }
                    }) ?? throw new Exception();
                    var v3 = v2.StandardOutput.ReadLine();
                    using (v2) { v2.WaitForExit(); }
                    return v3 != null;
                }
                else {throw new PlatformNotSupportedException();}
                return false;
            }
            catch {return false;}
        });
    }
}
