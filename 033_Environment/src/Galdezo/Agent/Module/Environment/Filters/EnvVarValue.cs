namespace Galdezo.Agent.Module.Environment.Filters;
using Galdezo.Agent.Shared;
using System.Diagnostics;
public sealed class EnvVarValue : FilterHandler<EnvVarExists.Data> {
    public sealed class Data : ContextData {
        public string Name { get; init; }
        public string Value { get; init; }
        public Data() {}
    }
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context) {
        yield return new FilterContextHandler(context.Filter.Context, (ctx) => {
            string v1 = ctx.Variables.Parse(ctx, ctx.Data.Name);
            try {
                string? v2;
                if ((v2 = System.Environment.GetEnvironmentVariable(v1, EnvironmentVariableTarget.Process)) != null) {return v2;}
                if (OperatingSystem.IsWindows()) {
                    if ((v2 = System.Environment.GetEnvironmentVariable(v1, EnvironmentVariableTarget.User)) != null) {return v2;}
                    if ((v2 = System.Environment.GetEnvironmentVariable(v1, EnvironmentVariableTarget.Machine)) != null) {return v2;}
                }
                else if (OperatingSystem.IsMacOS()) {
                    var v3 = Process.Start(new ProcessStartInfo("/usr/bin/env") {
                        UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                        ArgumentList = { "printenv", v1 }
                    }) ?? throw new Exception();
                    v2 = v3.StandardOutput.ReadLine();
                    using (v3) { v3.WaitForExit(); }
                    if (v2 != null) {return v2;}
                }
                else {throw new PlatformNotSupportedException();}
            }
            catch {}
            return "";
        });
    }
}
