/*
 * Turns a stored action record into an executable unit of an action set and works out what it
 * needs before it runs. AddSnapshots and GetContentRefs first let the action's filters decide,
 * then walk the attributes that link to packages or content. Filters that do not match, or an
 * action type with no loaded handler, make the action count as skipped. GetSnapshotExecuteMode
 * maps the handler's concurrency mode to a snapshot mode. Execute runs each context handler under
 * a lock shared across actions with the same user and scope key. FromServerAction builds the
 * stored record from the server API shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL
{
    public sealed class Action : Galdezo.Agent.Shared.Action
    {
        /// <summary>
        /// Stored record that backs every overridden property, so the values always reflect the
        /// record passed to the constructor.
        /// </summary>
        private readonly DAL.Action data;
        private readonly ActionSet parent;
        private readonly EntityFilter filters;

        public override Guid ID { get { return data.ID; } }

        public override String Name { get { return data.Name; } }

        public override String Type { get { return data.Type; } }

        public override Boolean IgnoreErrors { get { return data.IgnoreErrors; } }

        public override ActionContext Context { get { return (ActionContext)data.Context; } }

        public override Dictionary<String, Object> Settings { get { return data.Settings; } }

        public EntityFilter Filters { get { return filters; } }

        public ActionSet Parent { get { return parent; } }

        /// <summary>
        /// Attributes are copied into the base dictionary keyed by attribute ID, so a later
        /// attribute with a repeated ID replaces the earlier one.
        /// </summary>
        internal Action(Galdezo.Agent.BLL.ActionSet parentSet, Galdezo.Agent.DAL.Action source)
        {
            parent = parentSet;
            data = source;
            foreach (DAL.Attribute attribute in source.Attributes)
            {
                base.Attributes[attribute.ID] = new Attribute(attribute);
            }
            filters = new EntityFilter(source.Filters);
        }

        /// <summary>
        /// A skip passed in by the caller stays in force. Otherwise the action is skipped when its
        /// filters predict no match or ModuleLoader reports the type as unsupported.
        /// </summary>
        internal void AddSnapshots(ref Dictionary<Guid, PackageSnapshot> snapshots, Galdezo.Agent.Shared.ExecuteContext context, ExecuteContextStage stage, Boolean skip)
        {
            if (!skip)
            {
                skip = filters.Predict(context) == FilterPredictResult.NoMatch;
            }
            if (!skip)
            {
                skip = !ModuleLoader.IsActionSupported(data.Type);
            }
            // The filters receive the snapshot dictionary whether or not the action is skipped,
            // and the skip flag is passed along with it.
            filters.ApplySnapshots(ref snapshots, context, stage, skip);
            foreach (KeyValuePair<String, Galdezo.Agent.Shared.Attribute> keyValuePair in base.Attributes)
            {
                Galdezo.Agent.Shared.EntityRef link = keyValuePair.Value.Link;
                if (link != null && link.Type == EntityType.Package)
                {
                    // When skipped, the first package-linked attribute logs and ends the method,
                    // so no package dependencies are collected for this action.
                    if (skip)
                    {
                        LogManager.Write(LogLevel.Debug, $"# Tracking package references of deseciplined {this.Name} at {this.ID} for type {this.Type} and context {this.Context}");
                        return;
                    }
                    // A package ID not found in the zone's package set yields null, and the
                    // conditional call then silently adds nothing.
                    EnvironmentContextToken.Get(context).Zone.PackageSet.Get(link.ID)?.Snapshots.CollectDependencies(ref snapshots, context, stage);
                }
            }
        }

        /// <summary>
        /// Iterator method, so filter prediction and module lookup run only when the result is
        /// enumerated, and again on each enumeration.
        /// </summary>
        internal IEnumerable<Galdezo.Agent.Shared.ContentRef> GetContentRefs(Galdezo.Agent.Shared.ExecuteContext context, Boolean skip, Boolean includeDisabled)
        {
            if (!skip)
            {
                skip = filters.Predict(context) == FilterPredictResult.NoMatch;
            }
            if (!skip)
            {
                skip = !ModuleLoader.IsActionSupported(data.Type);
            }
            // Filter content is always yielded first, with the skip and includeDisabled flags
            // passed through. Attribute links follow.
            foreach (Galdezo.Agent.Shared.ContentRef contentRef in filters.EnumerateContent(context, skip, includeDisabled))
            {
                yield return contentRef;
            }
            foreach (KeyValuePair<String, Galdezo.Agent.Shared.Attribute> attribute in Attributes)
            {
                if (!(attribute.Value.Link is Galdezo.Agent.Shared.ContentRef link))
                {
                    continue;
                }
                // An attribute whose settings hold ignoreContents that parses as true is left out
                // unless includeDisabled is set. Boolean.TryParse accepts "True" or "true", and a
                // null value fails to parse and keeps the link.
                if (!includeDisabled && ((Dictionary<String, Object>)attribute.Value.Settings).TryGetValue("ignoreContents", out var ignore) && Boolean.TryParse(ignore?.ToString(), out var ignored) && ignored)
                {
                    continue;
                }
                // When skipped, the first content link ends the enumeration, after any filter
                // content has already been yielded.
                if (skip)
                {
                    LogManager.Write(LogLevel.Debug, $"# Tracking contentRef of deseciplined {Name} at {ID} for type {Type} and context {Context}");
                    yield break;
                }
                yield return link;
            }
        }

        /// <summary>
        /// Filters are consulted only when applyFilters is true. A missing handler yields None. The
        /// handler's concurrency mode wins over the action's context, and the context decides only
        /// when the mode is none of the three checked values. For example, a handler with no listed
        /// mode on a Device action gives PerDevice, and on any other context gives
        /// PerUserPerDevice.
        /// </summary>
        internal PackageSnapshotExecuteMode GetSnapshotExecuteMode(Galdezo.Agent.Shared.ExecuteContext context, Boolean applyFilters)
        {
            if (applyFilters && filters.Predict(context) == FilterPredictResult.NoMatch)
            {
                return PackageSnapshotExecuteMode.None;
            }
            ActionHandlerBase actionHandlerBase = ModuleLoader.Get(this);
            if (actionHandlerBase == null)
            {
                return PackageSnapshotExecuteMode.None;
            }
            if (actionHandlerBase.ConcurrencyMode == ActionConcurrencyMode.Always)
            {
                return PackageSnapshotExecuteMode.Always;
            }
            if (actionHandlerBase.ConcurrencyMode == ActionConcurrencyMode.PerDevice)
            {
                return PackageSnapshotExecuteMode.PerDevice;
            }
            if (actionHandlerBase.ConcurrencyMode == ActionConcurrencyMode.PerUser)
            {
                return PackageSnapshotExecuteMode.PerUserPerDevice;
            }
            if (Context == ActionContext.Device)
            {
                return PackageSnapshotExecuteMode.PerDevice;
            }
            return PackageSnapshotExecuteMode.PerUserPerDevice;
        }

        /// <summary>
        /// Shared by all Action instances and guarded by locking the dictionary itself. Each
        /// distinct key keeps one lock object for the life of the process.
        /// </summary>
        private static readonly Dictionary<String, Object> concurrencyLocks = new Dictionary<String, Object>(4);

        /// <summary>
        /// Builds the key from a user part and a scope part. The user part is the session ID for
        /// PerUser mode with a session, otherwise "$". The scope part is the handler's
        /// ConcurrencyScope, or the action type when the scope is null. For example, PerDevice with
        /// no scope on type X gives "$+X", so all such actions of type X run one at a time.
        /// </summary>
        private static Object GetConcurrencyLock(ActionExecuteContext context, ActionHandlerBase handler)
        {
            ActionConcurrencyMode concurrencyMode = handler.ConcurrencyMode;
            if (concurrencyMode == ActionConcurrencyMode.Always || concurrencyMode == ActionConcurrencyMode.Always)
            {
                return null;
            }
            String concurrencyScope = handler.ConcurrencyScope;
            String text;
            if (concurrencyMode != ActionConcurrencyMode.PerUser || context.Environment.UserSession == null)
            {
                text = "$";
            }
            else
            {
                text = context.Environment.UserSession.ID.ToString();
            }
            String iD = text + "+" + (concurrencyScope?.ToString() ?? context.Action.Type);
            lock (concurrencyLocks)
            {
                if (!concurrencyLocks.TryGetValue(iD, out var value))
                {
                    concurrencyLocks[iD] = value = new Object();
                }
                return value;
            }
        }

        /// <summary>
        /// Server-context actions are handed whole to the zone's server pool with handler index 0.
        /// Every other action is split into the handler's context handlers, which run in sequence.
        /// </summary>
        internal void Execute(Galdezo.Agent.Shared.ExecuteContext context)
        {
            LogManager.Write(LogLevel.Debug, $"# Starting execute of {this.Name} at {this.ID} for type {this.Type} and context {this.Context}");
            EnvironmentContextToken environmentContextToken = EnvironmentContextToken.Get(context);
            if (this.Context == ActionContext.Server)
            {
                environmentContextToken.Zone.ServerPool.ExecuteAction(context, this, 0);
            }
            else
            {
                ActionHandlerBase actionHandlerBase = ModuleLoader.Get(this);
                if (actionHandlerBase == null)
                {
                    throw new AgentException("Unsuppored action type " + data.Type);
                }
                // The execute context gets its own span of the overall progress.
                ActionExecuteContext actionExecuteContext = actionHandlerBase.Create(context, this, context.Progress.Span());
                // Counts the context handlers in enumeration order, so the user host or server
                // pool can address the handler at the same position.
                int handlerIndex = 0;
                Object concurrencyLock = GetConcurrencyLock(actionExecuteContext, actionHandlerBase);
                if (concurrencyLock != null)
                {
                    Monitor.Enter(concurrencyLock);
                }
                try
                {
                    foreach (ActionContextHandler item in actionHandlerBase.Create(actionExecuteContext))
                    {
                        try
                        {
                            // User and elevated-user parts go to the user host only when a session
                            // exists. Without one they run in this process.
                            if (item.Context == ActionContext.User || item.Context == ActionContext.ElevatedUser)
                            {
                                if (context.Environment.UserSession != null)
                                {
                                    context.Environment.UserHost.ExecuteAction(actionExecuteContext, handlerIndex);
                                }
                                else
                                {
                                    LogManager.Write(LogLevel.Debug, $"# Starting execute of user part of {this.Name} at {this.ID} of type {this.Type} and context {this.Context} in proxy");
                                    item.Execute(actionExecuteContext);
                                }
                            }
                            else if (item.Context == ActionContext.Server)
                            {
                                environmentContextToken.Zone.ServerPool.ExecuteContextAction(actionExecuteContext, handlerIndex);
                            }
                            else
                            {
                                item.Execute(actionExecuteContext);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Other exceptions are wrapped in AgentException. Any failure ends the
                            // loop, so later handlers do not run.
                            if (ex is AgentException)
                            {
                                throw;
                            }
                            throw new AgentException(ex.Message, ex);
                        }
                        handlerIndex++;
                    }
                }
                finally
                {
                    // The lock is released in finally, so a failing handler does not block later
                    // actions that share the key.
                    if (concurrencyLock != null)
                    {
                        Monitor.Exit(concurrencyLock);
                    }
                }
            }
            LogManager.Write(LogLevel.Debug, $"# Stopping execute of {this.Name} at {this.ID} for type {this.Type} and context {this.Context}");
        }

        /// <summary>
        /// Copies scalar fields directly, casts the API settings object to a dictionary, and
        /// converts filters and each attribute through their own converters.
        /// </summary>
        internal static DAL.Action FromServerAction(Galdezo.API.ServerAgent.V1.Action serverAction)
        {
            DAL.Action action = new DAL.Action
            {
                ID = serverAction.ID,
                Name = serverAction.Name,
                Context = serverAction.Context,
                Type = serverAction.Type,
                IgnoreErrors = serverAction.IgnoreErrors,
                Settings = (Dictionary<String, Object>)serverAction.Settings
            };
            action.Filters = EntityFilter.ToDalFilters(serverAction.Filters);
            foreach (Galdezo.API.ServerAgent.V1.Attribute attribute in serverAction.Attributes)
            {
                action.Attributes.Add(Attribute.ToDataAttribute(attribute));
            }
            return action;
        }
    }
}
