/*
 * Base for a handler that is bound to one context and runs against an execute context.
 */
namespace Galdezo.Agent.Shared
{
	public abstract class ActionContextHandler
	{
		public abstract ActionContext Context { get; }

		public abstract void Execute(ActionExecuteContext context);

		protected ActionContextHandler()
		{
		}
	}
}
