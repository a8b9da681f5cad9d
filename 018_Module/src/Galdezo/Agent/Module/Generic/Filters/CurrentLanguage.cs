using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Generic.Filters;

public sealed class CurrentLanguage : FilterHandler
{
	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new FilterContextHandler(context.Filter.Context, _ =>
		                                                              {
			                                                              return System.Globalization.CultureInfo.CurrentUICulture?.Name ?? EncodedStrings.en("", 62519);
		                                                              });
	}
}
