/*
 * Runs a script as a device-context filter and returns either a bool from its exit code or its
 * trimmed standard output. The path is expanded and opened through the VFS, using a credential
 * from the filter's "Credential" attribute link if one exists. A file that is not native is first
 * copied to a temp file so the launcher gets a local path. A path that is not a valid URI is used
 * as the expanded string. When a temp copy was made, it is deleted after the run whether or not
 * the run succeeds.
 */
namespace Galdezo.Agent.Module.Process.Filters;

public sealed class ScriptStart : FilterHandler<ScriptStart.Data>
{
    public sealed class Data : ContextData
    {
        public required ScriptEngine Type { get; init; } = ScriptEngine.Batch;

        public required string Path { get; init; }

        public string? Parameters { get; init; }

        public string? EngineParameters { get; init; }

        public string? Directory { get; init; }

        public required ProcessDisplay Display { get; init; } = ProcessDisplay.Hidden;

        /// <summary>
        /// Seconds to wait for exit. Values below 1 are raised to 1 when the script runs.
        /// </summary>
        public required int Timeout { get; init; } = 3;

        /// <summary>
        /// Exit codes counted as success, used only when the result type is ExitCode.
        /// </summary>
        public required int[] SuccessReturnCodes { get; init; } = [0];

        public required ScriptFilterResultType ScriptFilterResultType { get; init; }
    }

    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(FilterContext.Device, filterContext =>
            {
                VfsFile? tempFile = null;
                Credential? credential = null;
                var isTempFile = false;
                var path = string.Empty;

                try
                {
                    if (filterContext.Filter.Attributes.TryGetValue("Credential", out var attribute) && attribute.Link is not null)
                    {
                        // The credential is resolved before the file is opened. It therefore
                        // reaches the launcher even if opening fails with a UriFormatException.
                        credential = Shared.Agent.Instance.GetCredential(filterContext.Environment, attribute.Link.ID);
                    }

                    tempFile = VfsFile.Open(filterContext.Variables.Parse(filterContext, filterContext.Data.Path, true), credential?.ToNetworkCredential());

                    if (tempFile.Native)
                    {
                        path = tempFile.FullName;
                    }
                    else
                    {
                        var sourceFile = tempFile;
                        // The temp copy keeps the source file's extension. The source handle is
                        // used only for the copy.
                        tempFile = VfsFile.Open(Shared.Agent.Instance.GetTempFile(System.IO.Path.GetExtension(sourceFile.Name)), credentials: null);
                        sourceFile.CopyTo(tempFile);

                        path = tempFile.FullName;
                        isTempFile = true;
                    }
                }
                catch (UriFormatException)
                {
                    // Fallback for paths that are not URIs: the expanded string is passed to the
                    // launcher directly and no temp file is made.
                    path = filterContext.Variables.Parse(filterContext, filterContext.Data.Path, true);
                }

                try
                {
                    // For example, a Timeout of 0 or -5 becomes 1, so the wait below is 1000 ms.
                    var timeout = filterContext.Data.Timeout < 1 ? 1 : filterContext.Data.Timeout;

                    var response = string.Empty;

                    // The final argument is true for every result type except ExitCode.
                    using var process = ScriptLauncher.StartScript(
                        filterContext.Data.Type,
                        filterContext.Variables.Parse(filterContext, filterContext.Data.EngineParameters, true),
                        path,
                        filterContext.Variables.Parse(filterContext, filterContext.Data.Parameters, true),
                        filterContext.Variables.Parse(filterContext, filterContext.Data.Directory, true),
                        filterContext.Data.Display,
                        credential?.ToNetworkCredential(),
                        filterContext.Data.ScriptFilterResultType != ScriptFilterResultType.ExitCode
                    );

                    if (filterContext.Data.ScriptFilterResultType == ScriptFilterResultType.Output)
                    {
                        // Output is read to the end before the wait. In Output mode, this read
                        // blocks until the script closes its stdout, and the timeout applies only
                        // after that.
                        response = process.StandardOutput.ReadToEnd();
                        response = response.TrimEnd('\n', '\r');
                    }

                    var exited = process.WaitForExit(timeout * 1000);

                    // In ExitCode mode, a run that times out gives false because exited is checked
                    // first. Any other mode returns the response string, which stays empty unless
                    // the mode is Output.
                    return filterContext.Data.ScriptFilterResultType == ScriptFilterResultType.ExitCode ? exited && filterContext.Data.SuccessReturnCodes.Contains(process.ExitCode) : response;
                }
                finally
                {
                    if (isTempFile)
                    {
                        // Deletes only the temp copy made above, never a native file opened in
                        // place.
                        tempFile?.Delete();
                    }
                }
            }
        );
    }
}
