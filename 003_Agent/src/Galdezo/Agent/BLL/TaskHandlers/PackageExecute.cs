/*
 * Runs one package snapshot's action set as an agent task and reports the outcome as a dictionary.
 * Construction builds a child ExecuteContext whose variables layer the parent's, the snapshot's
 * and the caller's, and it adds package and execution identifiers. Execute checks the snapshot
 * filters, runs the action set, and diffs the variables taken before and after to report what
 * changed. Resume actions raised as AgentException either end the run with a result or are
 * rethrown. CreateFromTask turns a server task whose type starts with "package-" into an instance
 * through the package's StartTask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Json;
using Galdezo.Logger;
using VariableSet = Galdezo.Agent.Shared.VariableSet;

namespace Galdezo.Agent.BLL.TaskHandlers
{
    public abstract class PackageExecute : Task
    {
        protected ActionSetType type;
        protected Package package;
        protected PackageSnapshot snapshot;
        protected string collection;
        /// <summary>
        /// When true, the two shutdown resume actions are rethrown from Execute instead of ending
        /// the run with a result.
        /// </summary>
        protected bool throwShutdown;

        /// <summary>
        /// Supplies the words used in the progress text and log messages, so each subclass names
        /// its own kind of run.
        /// </summary>
        protected abstract TypeTranslation Translation { get; }

        public override Dictionary<string, object> Settings
        {
            // Reports the package, the collection and the web actions, using an empty dictionary
            // when the context has no WebActions.
            get => new() { ["package-execute"] = new Dictionary<string, object>
            {
                ["package"] = package.ID,
                ["collection"] = collection,
                ["web-actions"] = Context.WebActions?.List() ?? new Dictionary<string, object>()
            }};
        }

        internal Guid PackageId => package.ID;

        protected PackageExecute(ExecuteContext context, Package package, PackageSnapshot snapshot, ActionSetType type, string collection, VariableSet variableSet, ExecuteContextStage stage, bool throwShutdown, API.ServerAgent.V1.Task task = null)
            : base(CreateExecuteContext(context, package, snapshot, collection, variableSet, stage), task)
        {
            this.package = package;
            this.snapshot = snapshot;
            // Blank or whitespace collections are stored as null here, but CreateExecuteContext
            // still receives the value exactly as passed.
            this.collection = string.IsNullOrWhiteSpace(collection) ? null : collection;
            this.type = type;
            this.throwShutdown = throwShutdown;

            this.Context.Progress.Action = Translation.Name + " package " + package.Name;
        }

        private static ExecuteContext CreateExecuteContext(ExecuteContext context, Package package, PackageSnapshot snapshot, string collection, VariableSet variableSet, ExecuteContextStage stage)
        {
            // A fresh id for each execution, so package.execute.id and the temp path below differ
            // from run to run.
            Guid id = Guid.NewGuid();

            if (context.Environment?.Process != null && context.Environment.UserHost is UserHost userHost)
                userHost.RefreshWindowHandle(context.Environment.Process, context.ExecuteDepth.Count == 0);

            // Copies the caller's set rather than layering the original, and passes null when
            // there is none.
            var variables = new VariableSet(context.Variables, snapshot.VariableSet.GetVariableSet(), variableSet == null ? null : new VariableSet(variableSet));

            variables.Set("package.id", package.ID.ToString());
            variables.Set("package.version", snapshot.Version.ToString());
            variables.Set("package.type", snapshot.Type.ToString());
            variables.Set("package-snapshot.id", snapshot.ID.ToString());
            variables.Set("package.name", snapshot.Name ?? "");
            variables.Set("package.execute.id", id.ToString());
            variables.Set("package.execute.collection", collection ?? "");
            variables.Set("package.execute.stage", stage.ToString());

            // The temp path template is parsed only after the package.* variables above are set,
            // so it can refer to them; the per-run id is then appended as a subfolder.
            var packageTempPath = variables.Parse(context, Configuration.Zone.Cache.PackageTempPath);
            variables.Set("package.execute.path", Path.Combine(packageTempPath, id.ToString()));

            return new ExecuteContext(context, context.Progress, variables, stage: stage);
        }

        private Dictionary<string, object> GetExecuteResult(VariableSet delta = null)
        {
            // The result holds the snapshot's CanInstall and CanRepair answers for the context's
            // environment token, plus the changed variables as JSON, or null when no delta was
            // given.
            return new Dictionary<string, object>
            {
                ["variables"] = snapshot.CanInstall(EnvironmentContextToken.Get(Context)),
                ["changes"] = snapshot.CanRepair(EnvironmentContextToken.Get(Context)),
                ["results"] = delta?.ToJson(false)
            };
        }

        private static void LogVariables(VariableSet set, string message = null)
        {
            List<string> log = new(64);
            if (!string.IsNullOrEmpty(message))
                log.Add(message);
            // Counting the header lines means an empty set writes nothing, even when a message was
            // added. For example, with a message and no variables, the count stays at 1 and no log
            // entry is made.
            int headerCount = log.Count;
            foreach (var variable in set.ToDictionary())
                log.Add($"        {variable.Key}: {variable.Value}");
            if (log.Count > headerCount)
                LogManager.Write(LogLevel.Debug, log);
        }

        protected override sealed Dictionary<string, object> Execute()
        {
            if (!snapshot.Filters.Matches(Context))
            {
                LogManager.Write(LogLevel.Info, $"Applicability check (filter) resulted in false for package {package.Name}, ID {package.ID}, version {snapshot.Version}, type {snapshot.Type}");
                // A filter mismatch is not an error: the task still returns a result, but with no
                // delta.
                return GetExecuteResult();
            }

            LogManager.Write(LogLevel.Info, $"{Translation.Verb} the {package.Name} package, ID {package.ID}, version {snapshot.Version}, type {snapshot.Type}");

            if (LogManager.HasLogLevel(LogLevel.Debug))
                LogVariables(Context.Variables);

            // A copy taken before the action set runs, so the Delta call below can report only
            // what the run changed.
            VariableSet context = new VariableSet(Context.Variables);
            try
            {
                snapshot.ExecuteActionSet(Context, type, collection);
            }
            catch (AgentException ex)
            {
                // SkipPackage ends the run quietly and returns a result without a delta.
                if (ex.ResumeAction == ResumeAction.SkipPackage)
                    return GetExecuteResult();

                if (ex.ResumeAction == ResumeAction.ShutdownRequestedResume)
                {
                    LogManager.Write(LogLevel.Info, $"Skipping the {Translation.Nuon} the {package.Name} package, ID {package.ID}, version {snapshot.Version}, type {snapshot.Type} because the environment is being shut down");
                    if (throwShutdown)
                        throw;
                }
                else if (ex.ResumeAction == ResumeAction.ShutdownRequestedDone)
                {
                    LogManager.Write(LogLevel.Info, $"Skipping the {Translation.Nuon} the {package.Name} package, ID {package.ID}, version {snapshot.Version}, type {snapshot.Type} because the action sets contain unsafe actions");
                    if (throwShutdown)
                        throw;
                }
                else
                {
                    LogManager.Write(LogLevel.Info, $"The {Translation.Nuon} the {package.Name} package, ID {package.ID}, version {snapshot.Version}, type {snapshot.Type} triggered a resume action");
                    throw;
                }
                // Reached only for the two shutdown actions when throwShutdown is false. Every
                // other resume action is rethrown above, and exceptions that are not
                // AgentException pass straight through.
                return GetExecuteResult();
            }

            VariableSet delta = Context.Variables.Delta(context);
            if (LogManager.HasLogLevel(LogLevel.Debug))
                LogVariables(delta, "Variables changed:");
            LogManager.Write(LogLevel.Info, $"Done {Translation.Nuon} the {package.Name} package, ID {package.ID}, version {snapshot.Version}, type {snapshot.Type}");
            return GetExecuteResult(delta);
        }

        internal static PackageExecute CreateFromTask(ExecuteContext context, API.ServerAgent.V1.Task task)
        {
            if (!task.Type.StartsWith("package-", StringComparison.OrdinalIgnoreCase))
                return null;

            // For a type of the form "package-<name>", Substring(8) drops the eight characters of
            // "package-" and parses the rest, ignoring case.
            if (!Enum.TryParse(task.Type.Substring(8), true, out ActionSetType type))
                throw new AgentException($"Unknown package execute type '{task.Type.Substring(8)}'");

            var settings = JsonSerializer.FromJSON<TaskSettings>(task.Settings);

            if (!Enum.TryParse(settings.Stage, true, out ExecuteContextStage stage))
                throw new AgentException($"Unknown package execute stage '{settings.Stage}'");

            Package package = EnvironmentContextToken.Get(context).Zone.PackageSet.Get(settings.Package);
            // Task variables are layered over the parent's only when at least one is given;
            // otherwise null is passed for the variable set.
            ExecuteContext executeContext = new(context, null, settings.Variables?.Count > 0 ? new VariableSet(context.Variables, new VariableSet(settings.Variables)) : null);

            if (package == null)
                throw new AgentException($"Package with ID {settings.Package} could not be found");

            // Returns null if StartTask yields a task that is not a PackageExecute.
            return package.StartTask(executeContext, stage, type, settings.Collection, false) as PackageExecute;
        }

        protected class TypeTranslation
        {
            public string Name { get; init; }
            public string Verb { get; init; }
            public string Nuon { get; init; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class TaskSettings
        {
            [JsonProperty(Name = "package")]
            public Guid Package { get; private set; }

            [JsonProperty(Name = "collection")]
            public string Collection { get; private set; }
            [JsonProperty(Name = "variables")]
            public Dictionary<string, string> Variables { get; private set; }

            [JsonProperty(Name = "stage")]
            public string Stage { get; private set; } = ExecuteContextStage.Production.ToString();
        }
    }
}
