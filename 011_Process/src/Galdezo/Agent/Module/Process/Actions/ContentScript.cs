/*
 * Runs a script action. The referenced content is resolved, copied into a temp file, and started
 * with the configured engine, engine parameters, script parameters, working directory, display
 * mode and optional credential. For hidden runs that name an error or output variable, the process
 * streams are captured into those variables. The exit code can be stored in a variable and is then
 * checked against the accepted codes. The inner finally always disposes the process monitor, and
 * the outer finally always deletes the temp copy, whether the run succeeds or throws.
 */
namespace Galdezo.Agent.Module.Process.Actions;

using System.Threading.Tasks;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

public sealed class ContentScript: ActionHandler<ContentScript.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new(context.Action.Context, _  =>
        {
            string filename = null;
            Uri uri = default;

            Credential credential = null;

            if (_.Action.Attributes.TryGetValue("content", out Attribute content))
            {
                if (content.Link is ContentRef contentRef)
                {
                    filename = contentRef.FileName;
                    uri = Agent.Instance.GetContent(_, contentRef, true);
                }
            }
            
            // The credential stays null when the attribute is absent or has no link. The script
            // then starts without one.
            if (_.Action.Attributes.TryGetValue("credential", out Attribute credentialContent) && credentialContent.Link != null)
                credential = Agent.Instance.GetCredential(_.Environment, credentialContent.Link.ID);
            
            // This check runs before any temp file exists, so failing here leaves nothing to clean
            // up.
            if (uri == default) throw new SystemException("Failed to get the script content");
            
            // The temp file takes the extension of the content's file name. For example, a script
            // named run.cmd is copied to a temp file ending in .cmd.
            VfsFile outputFile = VfsFile.Open(Agent.Instance.GetTempFile(Path.GetExtension(filename)));
            VfsFile.Open(uri).CopyTo(outputFile);

            try
            {
                // Streams are redirected only when the window is hidden and at least one of the
                // error or output variables has a name. Visible scripts, and scripts with no
                // variables to fill, keep their streams unredirected.
                bool redirect = _.Data.Display == ProcessDisplay.Hidden &&
                                (!string.IsNullOrEmpty(_.Data.ErrorVariable?.Name) || !string.IsNullOrEmpty(_.Data.OutputVariable?.Name));
                
                // Engine parameters, script parameters and the working directory all go through
                // variable substitution before the script starts.
                ProcessMonitor monitor = ScriptLauncher.StartScript(_.Data.Type,
                    _.Variables.Parse(_, _.Data.EngineParameters, true),
                    outputFile.FullName, 
                    _.Variables.Parse(_, _.Data.Parameters, true), 
                    _.Variables.Parse(_, _.Data.Directory, true), 
                    _.Data.Display, 
                    credential?.ToNetworkCredential(), 
                    redirect);

                try
                {
                    if (redirect)
                    {
                        string errorString = "";
                        
                        // Standard error is drained on a worker task while standard output is read
                        // on this thread. This way neither pipe can fill up and stall the script
                        // while the other one is being read.
                        Task<string> taskError = Task.Run(() => errorString = monitor.StandardError.ReadToEnd());
                        
                        string outputString = monitor.StandardOutput.ReadToEnd();

                        // Waiting here makes sure errorString is fully read before it is stored in
                        // a variable.
                        taskError.Wait();
                        
                        if (!string.IsNullOrEmpty(_.Data.ErrorVariable?.Name))
                            _.Variables.Set(_, _.Data.ErrorVariable, errorString);
                        
                        if (!string.IsNullOrEmpty(_.Data.OutputVariable?.Name))
                            _.Variables.Set(_, _.Data.OutputVariable, outputString);
                    }
                    
                    
                    monitor.WaitForExit();
                    
                    int error = monitor.ExitCode;

                    // The return code is stored before the success check, so a failing run still
                    // records its code.
                    if (!string.IsNullOrEmpty(_.Data.ReturnCodeVariable?.Name))
                        _.Variables.Set(_, _.Data.ReturnCodeVariable, error.ToString());

                    // A null SuccessReturnCodes accepts any exit code. With the default of {0},
                    // exit code 3 first sets the return code variable to "3" and then throws
                    // "Return code: 3".
                    if (_.Data.SuccessReturnCodes != null && !_.Data.SuccessReturnCodes.Contains(error))
                        throw new SystemException($"Return code: {error}");
                }
                finally
                {
                    monitor?.Dispose();
                }
            }
            finally
            {
                outputFile.Delete();
            }
        });
    }

    public  sealed class  Data: ContextData
    {
        /// <summary>
        /// Defaults are the Batch engine, a hidden window, and exit code 0 as the only success
        /// code.
        /// </summary>
        public ScriptEngine Type { get; init; }= ScriptEngine.Batch;
        
        public  string Parameters { get; init; }
        public  string EngineParameters { get; init; }

        public  string Directory { get; init; }
        
        public ProcessDisplay Display { get; init; } = ProcessDisplay.Hidden;

        public int[] SuccessReturnCodes { get; init; }= new int[]{0};
        
        public  VariableOutput ErrorVariable { get; init; }
        public  VariableOutput OutputVariable { get; init; }
        public  VariableOutput ReturnCodeVariable { get; init; }
    }
}
