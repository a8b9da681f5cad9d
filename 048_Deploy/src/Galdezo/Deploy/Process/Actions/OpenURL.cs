using System;
using System.Diagnostics;

namespace Galdezo.Deploy.Process.Actions
{
	public class OpenURL : ActionHandler<OpenURL.Data>
	{
		public class Data
		{
			// Data
			public string url;
			
			public BrowserType browser;
			public BrowserDisplayType display;

			public bool needAuthSession = false;

			public bool forcePrivate = false;
			
			public int closeAfter;
		}

        public override ActionContext Context(ActionContext context)
        {
			// Always run in user context
			return ActionContext.User;
        }

        protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
			// Use web actions, or not?
			if(executeContext.WebActions!=null && executeContext.WebActions.IsSupported("OpenURL") && !data.forcePrivate && data.display==BrowserDisplayType.Normal && (data.browser == BrowserType.Default || data.browser == BrowserLauncher.GetBrowserType(context)))
			{
				// New
				executeContext.WebActions.Add(new WebAction
				{
					{ "Action", "OpenURL" },
					{ "URL", variables.Parse(context, data.url) }
				});
			}
			else
			{
				// Parse
				string url;
						
				// Auth session?
				if(data.needAuthSession)
					url=context.ZoneURI+"/session/"+context.Session.ID.ToString()+"/authenticate/"+action.actionId.ToString();
				else
					url=variables.Parse(context, data.url);
				
				// Open
				BrowserLauncher.OpenInBrowser(context, url, data.browser, data.display, data.forcePrivate, data.closeAfter);					
			}
		}
	}
}
