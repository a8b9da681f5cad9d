/*
 * The untyped contract every action handler keeps: it builds an execute context, then yields the
 * context handlers to run under it.
 */
using System.Collections.Generic;
using Galdezo.Common;

namespace Galdezo.Agent.Shared
{
	public abstract class ActionHandlerBase
	{
		public abstract ActionExecuteContext Create(ExecuteContext context, Action action, Progress progress = null);

		public abstract IEnumerable<ActionContextHandler> Create(ActionExecuteContext context);

		/// <summary>
		/// Handlers that override neither member get the default mode and a null scope.
		/// </summary>
		public virtual ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.Default;

		public virtual string ConcurrencyScope => null;

		protected ActionHandlerBase()
		{
		}
	}
}
