/*
 * Typed action handlers in three levels, where fewer type arguments default the data to
 * ContextData and the state to ContextState. Callers first call Create(ExecuteContext, Action,
 * Progress) to get a typed execute context, then Create(context) to get the context handlers, then
 * Execute on each one. The typed execute context carries Data read from the action's Settings and
 * a fresh State built with new().
 */
using System;
using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
	public abstract class ActionHandler: ActionHandler<ContextData, ContextState>
	{
		protected ActionHandler()
		{
		}
	}

	public abstract class ActionHandler<TData> : ActionHandler<TData, ContextState> where TData : ContextData
	{
		protected ActionHandler()
		{
		}
	}

	public abstract class ActionHandler<TData, TState> : ActionHandlerBase where TData : ContextData where TState : ContextState, new()
	{
		public Type DataType => typeof(TData);
		public Type StateType => typeof(TState);

		protected ActionHandler()
		{
		}

		public sealed class ActionExecuteContext : Shared.ActionExecuteContext
		{
			/// <summary>
			/// The as cast gives null when the base Data is not a TData.
			/// </summary>
			public new TData Data { get => base.Data as TData; private set => base.Data = value; }
			public new TState State { get => base.State as TState; private set => base.State = value; }

			public ActionExecuteContext(ExecuteContext context, Action action, Progress progress, TData data, TState state) : base(context, progress)
			{
				Action = action;
				Data = data;
				State = state;
			}
		}

		public sealed class ActionContextHandler : Shared.ActionContextHandler
		{
			public override ActionContext Context => _Context;

			public ActionContextHandler(ActionContext context, Action<ActionExecuteContext> action)
			{
				_Context = context;
				_Action = action;
			}

			public override void Execute(Shared.ActionExecuteContext context)
			{
				// A context of another type reaches the delegate as null, because of the as cast.
				_Action(context as ActionExecuteContext);
			}

			readonly ActionContext _Context;
			readonly Action<ActionExecuteContext> _Action;
		}

		public abstract IEnumerable<ActionContextHandler> Create(ActionExecuteContext context);

		/// <summary>
		/// The direct cast throws InvalidCastException for a context that the Create method below
		/// did not build.
		/// </summary>
		public sealed override IEnumerable<Shared.ActionContextHandler> Create(Shared.ActionExecuteContext context) => Create((ActionExecuteContext)context);

		public override Shared.ActionExecuteContext Create(ExecuteContext context, Action action, Progress progress = null)
		{
			// The Settings dictionary is turned into TData through ContextData.contract, and each
			// call makes a new state object.
			return new ActionExecuteContext(context, action, progress, JsonSerializer.FromJSON<TData>(action.Settings, ContextData.contract), new TState());
		}
	}
}
