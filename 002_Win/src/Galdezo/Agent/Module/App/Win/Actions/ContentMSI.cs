/*
 * Runs an external installer process on downloaded content as an agent action, through three
 * handlers yielded in order: apply install policies, install, restore policies. The two policy
 * handlers act only when the action context is ElevatedUser, and they pass the saved policies to
 * each other through State. The install handler resolves the main content and any transform
 * contents to local file paths, builds a command line from resource strings, those paths and the
 * parsed Arguments, waits for the process, and fails on any unaccepted exit code.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Win;
using Galdezo.Logger;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.App.Win.Actions;

[SupportedOSPlatform("windows")]
public sealed class ContentMSI : ActionHandler<ContentMSI.Data, ContentMSI.State>
{
    public override string ConcurrencyScope => "";
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;

    public sealed class State : ContextState
    {
        //Original MSI policies
        public object[]? OriginalPolicies { get; set; }

        //Pending tranform paths
        public List<string> TransformPaths { get; set;} = new();
    }

    public sealed class Data : ContextData
    {
        public string Arguments { get; set; } = string.Empty;

        /// <summary>
        /// Init-only; when this is null or its Name is empty, the install handler does not store
        /// the exit code.
        /// </summary>
        public VariableOutput? ReturnCodeVariable
        {
            get => _ReturnCodeVariable;
            init => _ReturnCodeVariable = value;
        }

        private readonly VariableOutput? _ReturnCodeVariable;
    }

    /// <summary>
    /// The attribute under one fixed key must exist; then every attribute whose key starts with a
    /// fixed prefix, compared case-insensitively, is appended after it. For example, the fixed key
    /// plus two prefixed keys gives three entries. If the fixed key is missing, it returns false
    /// with an empty list and ignores prefixed keys.
    /// </summary>
    private static bool TryGetTransformAttributes(ActionExecuteContext context, out List<Shared.Attribute> transformAttributes)
    {
        transformAttributes = new();

        if (context.Action.Attributes.TryGetValue(ResourceStrings.ReadResourceString("", 59832), out var firstAttribute))
        {
            transformAttributes.Add(firstAttribute);
        }
        else
        {
            return false;
        }

        foreach (var attribute in context.Action.Attributes)
        {
            if (attribute.Key.StartsWith(ResourceStrings.ReadResourceString("", 59750), StringComparison.InvariantCultureIgnoreCase))
            {
                transformAttributes.Add(attribute.Value);
            }
        }

        return true;
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {

        //Apply MSI policies before installation
        yield return new ActionContextHandler(default(ActionContext), (context) =>
        {
            // Runs in the default context; the returned policies are kept in State for the restore
            // handler.
            if (context.Action.Context == ActionContext.ElevatedUser)
            {
                context.State.OriginalPolicies = MsiElevation.ApplyInstallPolicies(context.Environment.UserSession?.UserID);
            }
        });

        //Install MSI
        yield return new ActionContextHandler(context.Action.Context, (context) =>
        {

            // Waits up to two minutes; a timeout is only logged and the install continues.
            if (WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2)) == false)
            {
                LogManager.Write(LogLevel.Warning, "Failed to wait for wmi");
            }

            Uri? msiContent = null;

            //Load root content
            if (context.Action.Attributes.TryGetValue(ResourceStrings.ReadResourceString("", 59090), out var msiContentAttribute))
            {
                // A missing attribute, a null attribute or a link that is not a ContentRef leaves
                // msiContent null and ends in the exception below.
                ContentRef? msiContentRef = msiContentAttribute?.Link as ContentRef;

                if(msiContentRef is not null)
                {
                    msiContent = Shared.Agent.Instance.GetContent(context, msiContentRef, false);
                }
            }

            //We should ALWAYS have an MSI file by this point
            if (msiContent == null)
                throw new AgentException("Failed to get MSI content");

            //Get optional transforms
            bool hasTransforms = TryGetTransformAttributes(context, out var transformAttributes);

            //Create list of transform paths
            List<string> transformPaths = new();

            //If we have transforms, we need to load them
            if (hasTransforms == true)
            {
                //Download transforms
                foreach (var transformAttribute in transformAttributes!)
                {
                    // Attributes whose link is not a ContentRef are skipped silently, but a
                    // ContentRef whose content cannot be fetched fails the whole action.
                    if (transformAttribute?.Link is ContentRef contentRef)
                    {
                        var transformContent = Shared.Agent.Instance.GetContent(context, contentRef, false);

                        if (transformContent is null)
                            throw new AgentException("Failed to get transform content");

                        transformPaths.Add(VfsFile.Open(transformContent).FullName);
                    }
                }
            }

            //Build transforms argument from pending transform paths
            string Transforms = ResourceStrings.ReadResourceString("", 61700) + (transformPaths.Count > 0
                ? ResourceStrings.ReadResourceString("", 61722) + string.Join(ResourceStrings.ReadResourceString("", 61707), transformPaths) + ResourceStrings.ReadResourceString("", 60663)
                : ResourceStrings.ReadResourceString("", 63008));

            string MSi = VfsFile.Open(msiContent).FullName;
            string Arguments = context.Variables.Parse(context.Environment, context.Data.Arguments);

            // The arguments are plain concatenation of a leading string, the package path, the
            // transform piece and the parsed Arguments, and no separators are added here. With two
            // transforms, the transform piece is a fixed prefix, an opening string, path1, a
            // separator, path2 and a closing string; with none, it is the prefix plus a different
            // fixed string.
            ProcessStartInfo startInfo = new ProcessStartInfo(ResourceStrings.ReadResourceString("", 57462), ResourceStrings.ReadResourceString("", 62084) + MSi + Transforms + Arguments)
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Normal,
            };

            using var msiexec = ProcessMonitor.Execute(startInfo);

            if (msiexec is null)
                throw new AgentException("Failed to start msiexec");

            //Wait for the process to exit
            try { msiexec.WaitForExit(); } catch { }

            // Exceptions from WaitForExit are swallowed above, so the exit code is read however
            // waiting ended.
            int exitCode = msiexec.ExitCode;

            //Set return code variable if configured
            if (string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name) == false)
            {
                // This is stored before the success check, so failed installs also set the
                // variable.
                context.Variables.Set(context, context.Data.ReturnCodeVariable, exitCode.ToString());
            }

            //Accept known MSI success exit codes:
            //0 = Success
            //1641 = Success, restart initiated
            //3010 = Success, reboot required
            if (exitCode == 0 || exitCode == 1641 || exitCode == 3010)
            {
                return;
            }

            throw new AgentException($"Application install failed with code {exitCode}");
        });

        //Restore original MSI policies after installation
        yield return new ActionContextHandler(default(ActionContext), (context) =>
        {
            // Restores only for ElevatedUser actions and only when the first handler saved a
            // non-null value.
            if (context.Action.Context == ActionContext.ElevatedUser)
            {
                if (context.State.OriginalPolicies != null)
                {
                    MsiElevation.RestoreInstallPolicies(context.State.OriginalPolicies, context.Environment.UserSession?.UserID);
                }
            }
        });
    }
}
