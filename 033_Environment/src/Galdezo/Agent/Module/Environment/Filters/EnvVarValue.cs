/*
 * Filter that yields a variable's value, using the same lookup order as EnvVarExists: the process
 * block first, then the user and machine scopes on Windows, or `printenv` output on macOS. The
 * result is always a string. It is empty when no source has the name, when an exception occurs, or
 * on a platform other than Windows and macOS.
 */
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
            string name = ctx.Variables.Parse(ctx, ctx.Data.Name);
            try {
                string? value;
                // Assigning inside the condition keeps the found value so it can be returned at
                // once.
                if ((value = System.Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process)) != null) {return value;}
                if (OperatingSystem.IsWindows()) {
                    if ((value = System.Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User)) != null) {return value;}
                    if ((value = System.Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine)) != null) {return value;}
                }
                else if (OperatingSystem.IsMacOS()) {
                    var process = Process.Start(new ProcessStartInfo("/usr/bin/env") {
                        UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                        ArgumentList = { "printenv", name }
                    }) ?? throw new Exception();
                    // ReadLine keeps only the first line of output, so a value containing newlines
                    // comes back cut at its first line.
                    value = process.StandardOutput.ReadLine();
                    using (process) { process.WaitForExit(); }
                    if (value != null) {return value;}
                }
                else {throw new PlatformNotSupportedException();}
            }
            catch {}
            // Here an unset variable and a failed lookup both come back as an empty string, so the
            // caller cannot tell them apart from a variable that is set to an empty value.
            return "";
        });
    }
}
