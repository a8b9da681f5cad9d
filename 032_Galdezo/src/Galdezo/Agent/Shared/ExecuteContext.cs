/*
 * Carries the environment, variables, progress, web actions and flags for one execution. The
 * environment constructor starts a fresh context, while the copy constructor derives a nested one
 * that shares the parent's depth tracking and web actions. It can also override the progress,
 * variables, force flag, stage or trigger event.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization.OptOut)]
    public class ExecuteContext
    {
        public EnvironmentContext Environment { get; protected set; } = null;

        public Dictionary<Guid, int> ExecuteDepth { get; protected set; } = null;

        public bool Force { get; protected set; } = false;

        public ExecuteContextStage Stage { get; protected set; } = ExecuteContextStage.Production;

        public TriggerEvent Event { get; protected set; } = TriggerEvent.None;

        public Progress Progress { get; protected set; }

        public WebActions WebActions { get; protected set; }

        public VariableSet Variables { get; protected set; }

        /// <summary>
        /// Supplies non-null defaults, including an empty depth map with capacity 1. The
        /// environment constructor then replaces some of them.
        /// </summary>
        private ExecuteContext()
        {
            ExecuteDepth = new Dictionary<Guid, int>(1);
            WebActions = new WebActions();
            Variables = new VariableSet();
            Progress = new Progress();
        }

        public ExecuteContext(EnvironmentContext environment, VariableSet variables = null, Progress progress = null, bool force = false, ExecuteContextStage stage = ExecuteContextStage.Production, string[] supportedWebActions = null, TriggerEvent @event = TriggerEvent.None) : this()
        {
            Environment = environment;
            // With no extra variables, the environment's own set is used directly, or a new empty
            // set when the environment or its variables are null. Otherwise a new set is built
            // from both.
            Variables = variables == null ? environment?.Variables ?? new VariableSet() : new VariableSet(environment?.Variables, variables);
            Progress = progress ?? Progress;
            Force = force;
            // Replaces the default WebActions from the private constructor with one built from the
            // supported list, which may be null.
            WebActions = new WebActions(supportedWebActions);
            Stage = stage;
            Event = @event;
        }

        /// <summary>
        /// Any argument left null keeps the parent's value. This constructor does not chain to the
        /// private one, so every property is copied from the parent.
        /// </summary>
        public ExecuteContext(ExecuteContext context, Progress progress = null, VariableSet variableSet = null, bool? force = null, ExecuteContextStage? stage = null, TriggerEvent? @event = null)
        {
            Environment = context.Environment;
            // The same dictionary instance is shared, so depth counts recorded in a nested context
            // are visible to its parent and siblings.
            ExecuteDepth = context.ExecuteDepth;
            WebActions = context.WebActions;
            Variables = variableSet ?? context.Variables;
            Progress = progress ?? context.Progress;
            Force = force ?? context.Force;
            Stage = stage ?? context.Stage;
            Event = @event ?? context.Event;
        }
    }
}
