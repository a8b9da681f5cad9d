/*
 * The result of running an action: the variables it produced and the web actions it requested.
 */
namespace Galdezo.Agent.Shared
{
	public sealed class ActionExecuteResult : ExecuteResult
	{
		public VariableSet Variables { get => _Variables; set => _Variables = value; }
		public WebActions WebActions { get => _WebActions; set => _WebActions = value; }

		VariableSet _Variables;
		WebActions _WebActions;
	}
}
