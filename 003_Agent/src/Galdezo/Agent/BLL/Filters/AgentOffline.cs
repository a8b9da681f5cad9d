/*
 * Yields one handler that is true when the execution environment's zone is in the Offline state.
 */
using Galdezo.Agent.Shared;
using System.Collections.Generic;

namespace Galdezo.Agent.BLL.Filters
{
    public sealed class AgentOffline : FilterHandler
    {
        public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
        {
            // If Environment is not an EnvironmentContextToken, the as cast gives null and reading
            // Zone throws.
            yield return new FilterContextHandler(default(FilterContext), executeContext => (((ExecuteContext)executeContext).Environment as EnvironmentContextToken).Zone.State == ZoneState.Offline);
        }
    }
}
