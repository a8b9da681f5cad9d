using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Deploy.Process.Actions
{
	public class ContentStart : ActionHandler<ContentStart.Data, ContentStart.ContextData>
	{
		public class Data
		{
			// Data
			public string content;

			public string parameters = "";
			public string directory;
			public ProcessDisplay display;
			public bool wait;
			public int[] successReturnCodes;

		}

		public class ContextData : HandlerContext
		{
			public object[] originalPolicies;
		}
		
		public ContentStart() {}
		
		protected override void PreExecute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables)
		{
			// UAC Elevation prompt
			if (action.context == ActionContext.ElevatedUser)
				handlerContext.originalPolicies = RegistryPolicyBackup.CaptureRegistryState((context.User != null) ? context.User.UserID : null);
		}

		protected override void Execute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
			// Fetch
			string content=ActionHandler.Content(context, action, data.content);
			if(content==null)
				throw new System.SystemException(@"No process content found");

			// Create process start info
			ProcessStartInfo processStartInfo=new ProcessStartInfo(content);
			processStartInfo.UseShellExecute=false;

			// Process info
			if(data.parameters!=null && data.parameters.Length>0)
				processStartInfo.Arguments=variables.Parse(context, data.parameters);
			
			if(data.directory!=null && data.directory.Length>0)
				processStartInfo.WorkingDirectory=variables.Parse(context, data.directory);
				
			processStartInfo.WindowStyle=(ProcessWindowStyle)data.display;

			// Start process
			System.Diagnostics.Process process=System.Diagnostics.Process.Start(processStartInfo);

			// Under UAC we always want to wait
			try
			{
				if(data.wait || action.context == ActionContext.ElevatedUser)
				{
					// Just in case
					try {
						process.WaitForExit();
					} catch {
					}
				}
			
				// OK?
				try {
					if(data.wait && data.successReturnCodes!=null && process.HasExited && !((IEnumerable<int>)data.successReturnCodes).Contains(process.ExitCode))
						throw new System.SystemException(@"Process failed with return code " + process.ExitCode.ToString());
				}
				catch(System.SystemException) {
					throw;
				}
				catch(System.Exception) {}
			}
			finally
			{
				if (process != null) (process as IDisposable).Dispose();
			}
		}
		
		protected override void PostExecute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables)
		{
			if (action.context == ActionContext.ElevatedUser)
			{
				if (handlerContext.originalPolicies != null)
					RegistryPolicyBackup.RestoreRegistryState(handlerContext.originalPolicies, (context.User != null) ? context.User.UserID : null);
			}
		}
	}
}
