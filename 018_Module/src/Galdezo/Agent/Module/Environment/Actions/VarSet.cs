using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Environment.Actions;

public sealed class VarSet : ActionHandler<VarSet.Data>
{
	public sealed class Data : ContextData
	{
		public VariableOutput Variable { get; init; }
		public string Value { get; init; }
	}

	public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
	{
		yield return new ActionContextHandler(context.Action.Context, ctx =>
		{
			string value = ctx.Variables.Parse(ctx, ctx.Data.Value, true);
			ctx.Variables.Set(ctx, ctx.Data.Variable, value);
		});
	}
}
