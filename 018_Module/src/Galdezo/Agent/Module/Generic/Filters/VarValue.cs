using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Generic.Filters;

public sealed class VarValue : FilterHandler<VarValue.Data>
{
	public sealed class Data : ContextData
	{
		public string Name { get; init; }
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new FilterContextHandler(FilterContext.Device, ctx =>
		{
			string name = ctx.Variables.Parse(ctx, ctx.Data.Name, true);
			return ctx.Variables.Get(name, true);
		});
	}
}
