/*
 * An execute context for one action, adding a settable Action on top of the handler context built
 * from the execute context and progress.
 */
using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
	[JsonDerivedAny]
	public abstract class ActionExecuteContext : HandlerExecuteContext
	{
		/// <summary>
		/// Hides the base Action with a property backed by this class's own field, which the typed
		/// nested context sets in its constructor.
		/// </summary>
		public new Action Action { get => _Action; protected set => _Action = value; }

		public ActionExecuteContext(ExecuteContext context, Progress progress) : base(context, progress)
		{
		}

		Action _Action;
	}
}
