/*
 * Process-wide static slots for the current action context and agent instance, where each set
 * replaces the earlier value.
 */
namespace Galdezo.Agent.Shared
{
	public static class Agent
	{
		public static ActionContext Context
		{
			get => _Context;
			set => _Context = value;
		}
		public static IAgent Instance
		{
			get => _Instance;
			set => _Instance = value;
		}

		static ActionContext _Context;
		static IAgent _Instance;
	}
}
