/*
 * Yields one handler, keyed by the default FilterContext, whose function returns true for any
 * input.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Filters
{
    public sealed class Agent : FilterHandler
    {
        /// <summary>
        /// Only this filter among those shown overrides Predictable.
        /// </summary>
        public override bool Predictable => true;

        public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
        {
            yield return new FilterContextHandler(default(FilterContext), _ => true);
        }
    }
}
