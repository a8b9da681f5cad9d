/*
 * Describes a deployment action and routes it to the handler that runs it. An Action arrives as
 * JSON. ActionHandlers.Get then finds a single shared handler instance by the action's type
 * string. The caller talks to that handler only through the untyped PreExecute, Execute and
 * PostExecute methods, passing data and context as plain objects. The generic subclasses cast
 * those objects to their declared D and C types and forward them to typed overrides. DataType and
 * ContextType tell the caller which concrete types to supply. Handlers must be added through
 * Registry before Get can find them.
 */
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Common;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using System;
using System.Collections.Generic;

namespace Galdezo.Deploy
{
    /// <summary>
    /// With opt-in serialization, only the fields marked JsonProperty below are read or written;
    /// data and content are left out when empty, and ignoreError is left out when false.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Action
    {
        [JsonProperty(Required = true)]
        public Guid actionId;
        [JsonProperty(Required = true)]
        public ActionContext context;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string data;
        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public bool ignoreError;
        [JsonProperty(Required = true)]
        public string name;
        [JsonProperty(Required = true)]
        public string type;

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public List<Content> content;
    }

    public static class ActionHandlers
    {
        /// <summary>
        /// One process-wide table shared by every caller, with keys compared ignoring case; the
        /// capacity of 32 is only an initial size, not a limit.
        /// </summary>
        private static readonly Dictionary<string, ActionHandler> handlers = new Dictionary<string, ActionHandler>(32, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks up the handler by action.type, ignoring case, so "copyfile" and "CopyFile" resolve
        /// to the same handler. An unregistered type throws DeployException with the localized
        /// unknown-handler message. A null type makes the dictionary throw ArgumentNullException.
        /// </summary>
        public static ActionHandler Get(Action action)
        {
            if (handlers.TryGetValue(action.type, out var handler))
                return handler;
            else
                throw new DeployException(String.Format(I18n.UnknownHandler, action.type));
        }

        /// <summary>
        /// Builds one instance through the public parameterless constructor and stores it under the
        /// class's simple name, so an action's type string must equal that class name. Registering
        /// a second class with the same name replaces the first.
        /// </summary>
        internal static void Registry(Type type)
        {
            var inst = Activator.CreateInstance(type) as ActionHandler;
            handlers[type.Name] = inst;
        }
    }

    /// <summary>
    /// Untyped handler contract used by the executing code, which cannot know each handler's
    /// concrete data and context types in advance.
    /// </summary>
    public abstract class ActionHandler : BaseHandler
    {
        public abstract Type DataType { get; }
        public abstract Type ContextType { get; }

        public abstract void PreExecute(DeployContext context, Action action, object data, object handlerContext, Credential credential, VariableSet variables);
        public abstract void Execute(DeployContext context, Action action, object data, object contextHandler, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext);
        public abstract void PostExecute(DeployContext context, Action action, object data, object handlerContext, Credential credential, VariableSet variables);

        /// <summary>
        /// By default the action's context is returned unchanged; handlers override this to
        /// substitute a different one.
        /// </summary>
        public virtual ActionContext Context(ActionContext context)
        {
            return context;
        }

        /// <summary>
        /// By default there is no concurrency scope and the default concurrency mode applies.
        /// </summary>
        public virtual ActionConcurrency Concurrency(DeployContext context, Action action, out string scope)
        {
            scope = null;
            return ActionConcurrency.Default;
        }

        /// <summary>
        /// Both Content overloads search this action's own content list, using the shared lookups
        /// in BaseHandler.
        /// </summary>
        public static string Content(DeployContext context, Action action, Guid contentId, string extension = null)
        {
            return Content(context, action.content, contentId, extension);
        }

        public static string Content(DeployContext context, Action action, string filename, string extension)
        {
            return Content(context, action.content, filename, extension);
        }
    }

    /// <summary>
    /// For handlers that need no custom context: ContextType reports the base HandlerContext, and
    /// the sealed overrides drop the contextHandler argument.
    /// </summary>
    public abstract class ActionHandler<D> : ActionHandler where D : class
    {
        public override Type DataType => typeof(D);
        public override Type ContextType => typeof(HandlerContext);

        /// <summary>
        /// Only Execute must be implemented; the pre and post steps do nothing unless overridden.
        /// </summary>
        protected virtual void PreExecute(DeployContext context, Action action, D data, Credential credential, VariableSet variables) { }
        protected abstract void Execute(DeployContext context, Action action, D data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext);
        protected virtual void PostExecute(DeployContext context, Action action, D data, Credential credential, VariableSet variables) { }

        public sealed override void PreExecute(DeployContext context, Action action, object data, object contextHandler, Credential credential, VariableSet variables)
        {
            // A data object of the wrong type throws InvalidCastException here; a null is passed
            // through unchanged.
            PreExecute(context, action, (D)data, credential, variables);
        }

        public sealed override void Execute(DeployContext context, Action action, object data, object contextHandler, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            Execute(context, action, (D)data, credential, progress, force, variables, executeContext);
        }

        public sealed override void PostExecute(DeployContext context, Action action, object data, object contextHandler, Credential credential, VariableSet variables)
        {
            PostExecute(context, action, (D)data, credential, variables);
        }
    }

    /// <summary>
    /// Like ActionHandler&lt;D&gt;, but it also casts contextHandler to C, so the caller must
    /// create a C instance as reported by ContextType.
    /// </summary>
    public abstract class ActionHandler<D, C> : ActionHandler where D : class
                                                              where C : HandlerContext
    {
        public override Type DataType => typeof(D);
        public override Type ContextType => typeof(C);

        protected virtual void PreExecute(DeployContext context, Action action, D data, C handlerContext, Credential credential, VariableSet variables) { }
        protected abstract void Execute(DeployContext context, Action action, D data, C handlerContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext);
        protected virtual void PostExecute(DeployContext context, Action action, D data, C handlerContext, Credential credential, VariableSet variables) { }

        public sealed override void PreExecute(DeployContext context, Action action, object data, object contextHandler, Credential credential, VariableSet variables)
        {
            PreExecute(context, action, (D)data, (C)contextHandler, credential, variables);
        }

        public sealed override void Execute(DeployContext context, Action action, object data, object contextHandler, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            Execute(context, action, (D)data, (C)contextHandler, credential, progress, force, variables, executeContext);
        }

        public sealed override void PostExecute(DeployContext context, Action action, object data, object contextHandler, Credential credential, VariableSet variables)
        {
            PostExecute(context, action, (D)data, (C)contextHandler, credential, variables);
        }
    }
}
