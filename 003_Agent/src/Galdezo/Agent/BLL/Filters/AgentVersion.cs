/*
 * Yields one handler whose value is the agent version read from the cached inventory.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.Cache;

namespace Galdezo.Agent.BLL.Filters
{
    public sealed class AgentVersion : FilterHandler
    {
        public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
        {
            // Inventory is read with CacheBehavior.Valid each time the function runs, not when the
            // handler is created.
            yield return new FilterContextHandler(default(FilterContext), _ => Inventory.Get(CacheBehavior.Valid).Agent.Version);
        }
    }
}
