/*
 * Defines how a filter is turned into a typed execution context and a sequence of context handlers
 * that can predict or compute its result. A handler deserializes the filter's settings into TData,
 * pairs them with a fresh TState, and later yields handlers that each wrap a delegate for one
 * FilterContext. Prediction walks those handlers in order and gives up at the first one that
 * cannot predict. With the generic handlers, any handler for the User context makes the whole
 * prediction fail.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    /// <summary>
    /// Returned by Predict methods to indicate whether the result can be predicted and a value is available.
    /// </summary>
    public sealed class FilterPredictResult
    {
        public bool Predictable { get; private set; }

        public object? Value { get; private set; }

        /// <summary>
        /// The value defaults to null, which is how non-predictable results are built.
        /// </summary>
        public FilterPredictResult(bool predictable, object? value = null)
        {
            Predictable = predictable;
            Value = value;
        }
    }

    [JsonDerivedAny]
    public abstract class FilterExecuteContext : HandlerExecuteContext
    {
        public Filter Filter { get; protected set; }

        public FilterExecuteContext(ExecuteContext context) : base(context)
        {
        }
    }

    public abstract class FilterContextHandler
    {
        public abstract FilterContext Context { get; }

        public abstract FilterPredictResult Predict(FilterExecuteContext context);

        public abstract object? Execute(FilterExecuteContext context);
    }

    public abstract class FilterHandlerBase
    {
        public virtual bool Predictable => false;

        public abstract FilterExecuteContext Create(ExecuteContext context, Filter filter);

        public abstract IEnumerable<FilterContextHandler> Create(FilterExecuteContext context);

        /// <summary>
        /// When every handler predicts, the value of the last one is returned; the first
        /// non-predictable result stops the loop. A handler that is Predictable but yields no
        /// handlers still returns the initial non-predictable result.
        /// </summary>
        public virtual FilterPredictResult Predict(FilterExecuteContext context)
        {
            var result = new FilterPredictResult(false);

            if (!Predictable)
            {
                return result;
            }

            foreach (var handler in Create(context))
            {
                result = handler.Predict(context);

                if (!result.Predictable)
                {
                   break;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Uses the base ContextData and ContextState for handlers that need no custom settings or
    /// state.
    /// </summary>
    public abstract class FilterHandler : FilterHandler<ContextData, ContextState>
    {
        protected FilterHandler()
        {
        }
    }

    public abstract class FilterHandler<TData> : FilterHandler<TData, ContextState> where TData : ContextData
    {
        protected FilterHandler()
        {
        }
    }

    public abstract class FilterHandler<TData, TState> : FilterHandlerBase where TData : ContextData where TState : ContextState, new()
    {
        public Type DataType => typeof(TData);

        public Type StateType => typeof(TState);

        protected FilterHandler()
        {
        }

        /// <summary>
        /// This abstract Create takes the nested typed context, whose name hides the base context
        /// type inside this class.
        /// </summary>
        public abstract IEnumerable<FilterContextHandler> Create(FilterExecuteContext context);

        /// <summary>
        /// Seals the base overload and casts to the nested context, so a context not made by this
        /// handler's Create throws InvalidCastException.
        /// </summary>
        public sealed override IEnumerable<Galdezo.Agent.Shared.FilterContextHandler> Create(Galdezo.Agent.Shared.FilterExecuteContext context) => Create((FilterExecuteContext)context);

        public override Galdezo.Agent.Shared.FilterExecuteContext Create(ExecuteContext context, Filter filter)
        {
            // Each call deserializes the settings dictionary into TData through
            // ContextData.contract and creates a new TState, so state is not shared between
            // executions.
            return new FilterExecuteContext(context, filter, JsonSerializer.FromJSON<TData>(filter.Settings, ContextData.contract), new TState());
        }

        public sealed class FilterExecuteContext : Galdezo.Agent.Shared.FilterExecuteContext
        {
            public new TData? Data
            {
                // The typed views read the base properties with as, so they return null if the
                // base value has been replaced by another type, for example through the public
                // State setter.
                get => base.Data as TData;

                private set => base.Data = value;
            }

            public new TState? State
            {
                get => base.State as TState;

                private set => base.State = value;
            }

            public FilterExecuteContext(ExecuteContext context, Filter filter, TData data, TState state) : base(context)
            {
                Filter = filter;
                Data = data;
                State = state;
            }
        }

        public sealed class FilterContextHandler : Galdezo.Agent.Shared.FilterContextHandler
        {
            private readonly FilterContext contextValue;
            private readonly Func<FilterExecuteContext, object?> executeAction;

            public override FilterContext Context => contextValue;

            public FilterContextHandler(FilterContext context, Func<FilterExecuteContext, object?> action)
            {
                contextValue = context;
                executeAction = action;
            }

            public override FilterPredictResult Predict(Galdezo.Agent.Shared.FilterExecuteContext context)
            {
                // A User-context handler never predicts. Any other context predicts by running its
                // delegate at once, so prediction does the same work as execution.
                if (Context == FilterContext.User)
                {
                    return new FilterPredictResult(false);
                }

                return new FilterPredictResult(true, Execute(context));
            }

            public override object? Execute(Galdezo.Agent.Shared.FilterExecuteContext context)
            {
                // A context of any other type reaches the delegate as null.
                return executeAction.Invoke(context as FilterExecuteContext);
            }
        }
    }
}
