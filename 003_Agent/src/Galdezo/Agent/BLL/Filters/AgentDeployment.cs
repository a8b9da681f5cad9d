/*
 * Yields one handler that is true while the static Agent.DeploymentMode is anything but Disabled.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Filters
{
    public sealed class AgentDeployment : FilterHandler
    {
        public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
        {
            // The global:: prefix is needed because this namespace also holds a class named Agent.
            yield return new FilterContextHandler(default(FilterContext), _ => global::Galdezo.Agent.BLL.Agent.DeploymentMode != DeploymentMode.Disabled);
        }
    }
}
