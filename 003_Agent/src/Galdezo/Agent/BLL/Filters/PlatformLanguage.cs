/*
 * Gives a filter one context handler that returns the platform language, read from the inventory
 * with default cache behavior.
 */
#nullable enable

using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.Cache;

namespace Galdezo.Agent.BLL.Filters;

public sealed class PlatformLanguage : FilterHandler
{
    public override bool Predictable => true;

    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(default(FilterContext), executeContext => Inventory.Get(CacheBehavior.Default).Platform.Language);
    }
}
