#nullable disable

using System.Diagnostics.CodeAnalysis;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.Process.Filters;

/// <summary>
/// Checks whether a browser is available on this device.
/// </summary>
public sealed class BrowserExists : FilterHandler<BrowserExists.Data>
{
    /// <summary>
    /// Parameter data object for this filter.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Gets the browser type.
        /// </summary>
        public BrowserType Browser { get; private set; }
    }

    /// <summary>
    /// Filter main processing.
    /// </summary>
    /// <param name="context">Filter execution context.</param>
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(FilterContext.Device, (i) => Browsers.GetLaunchInfo(i.Data.Browser, false, false) != null);
    }
}



/// <summary>
/// Calls a script from the repository and allows handling of script exit code or console output.
/// </summary>
public sealed class ContentScript : FilterHandler<ContentScript.Data>
{
    /// <summary>
    /// Parameter data object for this filter.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Gets the script type.
        /// </summary>
        public ScriptEngine Type { get; init; } = ScriptEngine.Batch;

        /// <summary>
        /// Gets the process parameters.
        /// </summary>
        public string Parameters { get; init; }

        /// <summary>
        /// Gets the engine parameters.
        /// </summary>
        public string EngineParameters { get; init; }

        /// <summary>
        /// Gets the working directory.
        /// </summary>
        public string Directory { get; init; }

        /// <summary>
        /// Gets the process start mode.
        /// </summary>
        public ProcessDisplay Display { get; init; } = ProcessDisplay.Hidden;

        /// <summary>
        /// Gets the process timeout in seconds.
        /// </summary>
        public int Timeout { get; init; } = 3;

        /// <summary>
        /// Gets codes which are successful exits.
        /// Only applies if ScriptFilterResultType is set to ExitCode.
        /// </summary>
        public int[] SuccessReturnCodes { get; init; } = new int[1];

        /// <summary>
        /// Gets the script filter result type.
        /// </summary>
        public ScriptFilterResultType ScriptFilterResultType { get; init; }
    }

    /// <inheritdoc />
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(context.Filter.Context, (i) =>
        {
            Galdezo.Agent.Shared.FilterExecuteContext filterContext = (Galdezo.Agent.Shared.FilterExecuteContext)i;
            string fileName = null;
            Uri contentUri = null;
            Credential credential = null;

            if (filterContext.Filter.Attributes.TryGetValue(StringDecryptor.DecryptString("", 60781), out var contentAttribute) && contentAttribute.Link is ContentRef contentRef)
            {
                fileName = contentRef.FileName;
                contentUri = Galdezo.Agent.Shared.Agent.Instance.GetContent(filterContext, contentRef, true);
            }

            if (filterContext.Filter.Attributes.TryGetValue(StringDecryptor.DecryptString("", 60490), out var credentialAttribute) && credentialAttribute.Link != null)
            {
                credential = Galdezo.Agent.Shared.Agent.Instance.GetCredential(filterContext.Environment, credentialAttribute.Link.ID);
            }

            if (contentUri == null)
            {
                throw new SystemException(StringDecryptor.DecryptString("", 58570));
            }

            VfsFile tempFile = VfsFile.Open(Galdezo.Agent.Shared.Agent.Instance.GetTempFile(Path.GetExtension(fileName)));
            VfsFile.Open(contentUri).CopyTo(tempFile, CopyPolicy.Always);

            try
            {
                int timeout = i.Data.Timeout < 1 ? 1 : i.Data.Timeout;
                using var monitor = ScriptLauncher.StartScript(i.Data.Type, filterContext.Variables.Parse(filterContext, i.Data.EngineParameters, true, null), tempFile.FullName, filterContext.Variables.Parse(filterContext, i.Data.Parameters, true, null), filterContext.Variables.Parse(filterContext, i.Data.Directory, true, null), i.Data.Display, credential?.ToNetworkCredential(), i.Data.ScriptFilterResultType != ScriptFilterResultType.ExitCode);

                string output = string.Empty;
                if (i.Data.ScriptFilterResultType == ScriptFilterResultType.Output)
                {
                    output = monitor.StandardOutput.ReadToEnd();
                    output = output.TrimEnd(new[] { '\r', '\n' });
                }

                bool exited = monitor.WaitForExit(timeout * 1000);

                return i.Data.ScriptFilterResultType == ScriptFilterResultType.ExitCode ? (object)(exited && i.Data.SuccessReturnCodes.Contains(monitor.ExitCode)) : output;
            }
            finally
            {
                tempFile.Delete();
            }
        });
    }
}
