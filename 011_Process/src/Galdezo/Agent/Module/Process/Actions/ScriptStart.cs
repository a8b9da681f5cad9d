using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdezo.Vfs;
namespace Galdezo.Agent.Module.Process.Actions;

using System.Linq;
using Agent.Shared;
using System.IO;            

/// <summary>
/// Script action.
/// </summary>
public sealed class ScriptStart : ActionHandler<ScriptStart.Data, ScriptStart.State>
{
    public sealed class Data : ContextData
    {
        /// <summary>
        ///     Gets or sets the script engine that should execute the script.
        /// </summary>
        public ScriptEngine Type { get; init; } = ScriptEngine.Batch;

        /// <summary>
        ///     Gets or sets the path to the script. Supports agent VFS format.
        /// </summary>
        public string 
            Path { get; init; }
            
        /// <summary>
        ///     Gets or sets the script parameters.
        /// </summary>
        public string 
            Parameters { get; init; }
            
        /// <summary>
        ///     Gets or sets the parameters that are passed to the script engine.
        /// </summary>
        public string 
            EngineParameters { get; init; }
            
        /// <summary>
        ///     Gets or sets the working directory.
        /// </summary>
        public string 
            Directory { get; init; }

        /// <summary>
        ///     Gets or sets the process display mode.
        /// </summary>
        public ProcessDisplay Display { get; init; } = ProcessDisplay.Hidden;

        /// <summary>
        ///     Get or sets the return codes that are considered as success.
        /// </summary>
        public int[] SuccessReturnCodes { get; init; } = new int[1];

        /// <summary>
        ///     Gets or sets the error variable.
        /// </summary>
        public VariableOutput ErrorVariable { get; init; }

        /// <summary>
        ///     Gets or sets the output variable.
        /// </summary>
        public VariableOutput OutputVariable { get; init; }

        /// <summary>
        ///     Gets or sets the ReturnCode variable.
        /// </summary>
        public VariableOutput ReturnCodeVariable { get; init; }
    }

    public sealed class State : ContextState
    {
        public string Path { get; set; }

        public bool Clean { get; set; }
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        // Create script path
        yield return new ActionContextHandler(ActionContext.Device, c =>
        {
            try
            {
                // Get the credential
                Credential credential = null;
                if (c.Action.Attributes.TryGetValue("", out var credentialAttribute) && credentialAttribute.Link is not null)
                    credential = Agent.Instance.GetCredential(c.Environment, credentialAttribute.Link.ID);

                // Parse the path for local and remote availability
                                var file = VfsFile.Open(c.Variables.Parse(c, c.Data.Path), credential?.ToNetworkCredential());
                                if (!file.Native)
                                {
                                    // Copy file to local disk
                                                var target = VfsFile.Open(Agent.Instance.GetTempFile(System.IO.Path.GetExtension(file.Name)));
                                                file.CopyTo(target, CopyPolicy.Always);

                                    // Set path to copied file
                                    c.State.Path = target.FullName;
                                    c.State.Clean = true;
                                }
                                else c.State.Path = file.FullName;
            }

            // Local file
            catch (UriFormatException)
            {
                c.State.Path = c.Variables.Parse(c, c.Data.Path);
            }
        });

        //Execute the script
        yield return new ActionContextHandler(context.Action.Context, c =>
        {
            //Get the credential
            Credential credential = null;
            if (c.Action.Attributes.TryGetValue("", out var credentialAttribute) && credentialAttribute.Link is not null)
                credential = Agent.Instance.GetCredential(c.Environment, credentialAttribute.Link.ID);

            // Capture the initial standard process output
            var capture = c.Data.Display == ProcessDisplay.Hidden && (!string.IsNullOrEmpty(c.Data.ErrorVariable?.Name) || !string.IsNullOrEmpty(c.Data.OutputVariable?.Name));

            //Start the process
            using var process = ScriptLauncher.StartScript(c.Data.Type, c.Variables.Parse(c, c.Data.EngineParameters), c.State.Path, c.Variables.Parse(c, c.Data.Parameters), c.Variables.Parse(c, c.Data.Directory), c.Data.Display, credential?.ToNetworkCredential(), capture);

            //Do we capture the standard output?
            if (capture)
            {
               //Keep the standard process error
                string error = "";
                var errorTask = Task.Run(() => error = process.StandardError.ReadToEnd());

                //Read the standard process output
                                var standard = process.StandardOutput.ReadToEnd();

                //Wait for the standard process error
                errorTask.Wait();

                //Write the process result to the specified variables
                if (!string.IsNullOrEmpty(c.Data.ErrorVariable?.Name)) c.Variables.Set(c, c.Data.ErrorVariable, error);
                if (!string.IsNullOrEmpty(c.Data.OutputVariable?.Name)) c.Variables.Set(c, c.Data.OutputVariable, standard);
            }

            //Wait for process termination
            process.WaitForExit(-1);
            
            //Get the exit code and set it to the return code variable
            var returnCode = process.ExitCode;
            if (!string.IsNullOrEmpty(c.Data.ReturnCodeVariable?.Name)) c.Variables.Set(c, c.Data.ReturnCodeVariable, returnCode.ToString());

            //Check the process success
            if (c.Data.SuccessReturnCodes is not null && !c.Data.SuccessReturnCodes.Contains(returnCode))
                throw new SystemException($"{returnCode}");
        });

        //Clean path
        yield return new ActionContextHandler(ActionContext.Device, c =>
        {
            // Nothing to do if no temp file was created
                        if (c.State.Clean == false) return;
            
            //Clean up
                        var file = VfsFile.Open(c.State.Path);
                        file.Delete();
        });
    }
}
