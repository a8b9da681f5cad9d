/*
 * Yields one handler whose function returns a fixed agent type name instead of a boolean.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;

namespace Galdezo.Agent.BLL.Filters
{
    public sealed class AgentType : FilterHandler
    {
        public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
        {
            // The input is ignored; ToString on the enum value produces the text Managed.
            yield return new FilterContextHandler(default(FilterContext), _ => global::Galdezo.API.ServerAgent.V1.AgentType.Managed.ToString());
        }
    }
}
