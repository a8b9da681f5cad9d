/*
 * A base execution context that adds settings data, changeable state and the default agent
 * resources to an ExecuteContext; only derived contexts set Data, while any caller can replace
 * State.
 */
namespace Galdezo.Agent.Shared
{
    public abstract class HandlerExecuteContext : ExecuteContext
    {
        public ContextData? Data { get; protected set; }

        public ContextState? State { get; set; }

        public AgentResources Resource => AgentResources.Default;

        protected HandlerExecuteContext(ExecuteContext context) : base(context)
        {
        }

        protected HandlerExecuteContext(ExecuteContext context, Galdezo.Common.Progress progress) : base(context, progress)
        {
        }
    }
}
