using System;
using System.IO;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using ScriptEngine = Galdezo.Agent.Module.Process.ScriptEngine;

namespace Galdezo.Deploy.Process.Actions
{
	public class ContentScript : ActionHandler<ContentScript.Data>
	{
		public class Data
		{
		    // Data
			public string content;
			
			public ScriptEngine type=ScriptEngine.Batch;
		    public string parameters="";
			public string engineParameters="";
			public string directory;
			public ProcessDisplay display=ProcessDisplay.Hidden;
			
			public int[] successReturnCodes = new int[]{0}; 
		}
		
		public ContentScript() {}

		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
		    // Get the content
		    string content=ActionHandler.Content(context, action, data.content);
		    if(content==null)
		        throw new System.SystemException(@"No script content found");
            
			// Write to temp
			string tempFile=GetTempFile(Path.GetExtension(data.content));
			File.Copy(content, tempFile, true);

			// Execute
			try
			{
				int rc=ProcessHelper.RunScript(data.type, variables.Parse(context, data.engineParameters),
					tempFile, variables.Parse(context, data.parameters),
					variables.Parse(context, data.directory), 
					data.display, 
					credential!=null?credential.ToNetworkCredential():null);

				if((data.successReturnCodes != null) && (!((IEnumerable<int>)data.successReturnCodes).Contains(rc)))
					throw new System.SystemException(@"Script failed with return code " + rc.ToString());
			}
			finally
			{
				// Delete
				System.IO.File.Delete(tempFile);
			}
		}
	}
}
