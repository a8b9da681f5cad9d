/*
 * Runs the trigger handlers for one event as a task, after configuration checks that may skip it.
 * Handlers come from the workspace's trigger set, which can be merged with the zone's device
 * handlers. When there is no workspace, they come from the zone alone. The gathered handlers are
 * sorted and dispatched through the workspace set if one exists, otherwise through the zone set,
 * and the task blocks until the dispatch finishes. Every return yields null, so the outcome shows
 * only in the log.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Common;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.BLL.TaskHandlers;

public sealed class AgentTrigger : Task
{
    private readonly TriggerEvent _event;
    private readonly bool _includeDevice;

    public AgentTrigger(ExecuteContext context, TriggerEvent @event, bool includeDevice) :
        base(context: context)
    {
        this._event = @event;
        this._includeDevice = includeDevice;

        this.Context.Progress.Action = $"Executing triggers for {@event}";
    }

    protected override Dictionary<string, object?>? Execute()
    {
        var environment = EnvironmentContextToken.Get(context: this.Context);
        var user = environment.UserSession;

        var userName = user?.Name ?? "UNKNOWN";

        // Three configuration gates are checked in order, and the first that fails logs why and
        // ends the task before any handler is gathered.
        if (!Configuration.Zone.Triggers.Enabled)
        {
            LogManager.Write(
                level: LogLevel.Info,
                format: $"#{this._event} for {userName} does not execute because this endpoint does not need triggers.");
            return default;
        }

        // This gate applies only when the configuration requires a primary endpoint, and then a
        // non-primary environment is skipped.
        if (Configuration.Zone.Triggers.Primary && !environment.Primary)
        {
            LogManager.Write(
                level: LogLevel.Info,
                format: $"#{this._event} for {userName} does not execute because this endpoint is not primary by config.");
            return default;
        }

        // When the deployment mode is anything but Disabled, triggers run only if the deployment
        // configuration allows them.
        if (Agent.DeploymentMode != DeploymentMode.Disabled && !Configuration.Zone.Deployment.Triggers)
        {
            LogManager.Write(
                level: LogLevel.Info,
                format: $"#{this._event} for {userName} does not execute because this endpoint is deployment and doesn't need to execute triggers.");
            return default;
        }

        var zone = environment.Zone;
        var webSession = environment.WebSession;
        var workspace = environment.Workspace;

        LogManager.Write(
            level: LogLevel.Info,
            format: $"#{this._event} executing triggers for {userName}.");

        try
        {
            var triggers = new List<TriggerHandler>(
                capacity: 16);

            if (workspace != null)
            {
                // The event goes ahead if the user's sync gate accepts it, or failing that the web
                // session's state holder. Because of the != true tests, a null user or session
                // counts as a refusal, so with neither accepting the task ends without logging.
                if (user?.SyncGate.TryBegin(this._event) != true)
                {
                    if (webSession?.StateHolder.TryBegin(this._event) != true)
                    {
                        return default;
                    }
                }

                triggers.AddRange(
                    collection: workspace.TriggerSet.GetHandlers(
                        context: environment,
                        value: this._event,
                        log: true));

                // Zone device handlers are merged only when requested; short-circuiting means zone
                // status is never asked when _includeDevice is false.
                if (this._includeDevice == true && zone.Status.TryBegin(this._event) == true)
                {
                    try
                    {
                        foreach (var trigger in zone.Triggers.GetHandlers(
                                     context: environment,
                                     value: this._event,
                                     log: false))
                        {
                            // A zone handler that matches an existing package action either
                            // replaces it when its stage is lower or is dropped. For example, a
                            // workspace stage of 2 and a zone stage of 1 means the zone handler
                            // replaces it, while a zone stage of 3 drops the zone handler.
                            // Handlers with no match are appended.
                            if (this.FoundOverride(
                                    trigger: trigger,
                                    triggers: triggers,
                                    overridden: out var overridden))
                            {
                                if (overridden != null)
                                {
                                    triggers.Remove(
                                        item: overridden);

                                    triggers.Add(
                                        item: trigger);
                                }
                            }
                            else
                            {
                                triggers.Add(
                                    item: trigger);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure while merging device handlers abandons the whole event,
                        // including the workspace handlers already gathered.
                        LogManager.Write(
                            level: LogLevel.Error,
                            format: $"#{this._event} triggers failed for workspace.",
                            args: exception);
                        return default;
                    }
                }
            }
            else
            {
                // Without a workspace only zone handlers run, and only if the zone status accepts
                // the event.
                if (zone.Status.TryBegin(this._event) == false)
                {
                    return default;
                }

                triggers.AddRange(
                    collection: zone.Triggers.GetHandlers(
                        context: environment,
                        value: this._event,
                        log: true));
            }

            // Sorting by Order, with ties broken by a case-insensitive handler name, makes the run
            // order independent of the order handlers were collected in.
            triggers.Sort(
                comparison: (left, right) =>
                {
                    var result = left.Order.CompareTo(
                        value: right.Order);
                    if (result == 0)
                    {
                        return StringComparer.OrdinalIgnoreCase.Compare(
                            x: left.HandlerName,
                            y: right.HandlerName);
                    }

                    return result;
                });

            // An empty dispatch result means nothing was started, so the task ends without
            // waiting.
            var result = (workspace?.TriggerSet ?? zone.Triggers).Dispatch(
                context: environment,
                activities: triggers);
            if (result.IsEmpty == true)
            {
                LogManager.Write(
                    level: LogLevel.Info,
                    format: $"#{this._event} for {userName} stopped from executing.");

                return default;
            }

            // Blocks until the dispatched handlers finish; an exception from the wait is caught
            // below and logged as a forced stop.
            result.Wait();
        }
        catch (Exception exception)
        {
            LogManager.Write(
                level: LogLevel.Error,
                format: $"#{this._event} for {userName} force stopped due to failure.",
                args: exception);
            return default;
        }

        LogManager.Write(
            level: LogLevel.Info,
            format: $"#{this._event} for {userName} completed.");

        return default;
    }

    /// <summary>
    /// Returns true when the trigger is a PackageActionTrigger whose handler name and collection
    /// name match the first such entry already in the list. It sets overridden to that entry only
    /// when the new ExecuteStage is lower; otherwise overridden stays null and the caller drops the
    /// new trigger. Non-package triggers and an empty list return false. The static Equals call
    /// treats two null collection names as equal.
    /// </summary>
    private bool FoundOverride(TriggerHandler trigger, List<TriggerHandler> triggers, out TriggerHandler? overridden)
    {
        overridden = default;

        if (triggers.Count == 0)
        {
            return false;
        }

        if (trigger is not PackageActionTrigger custom)
        {
            return false;
        }

        for (var i = 0; i < triggers.Count; i++)
        {
            if (triggers[index: i] is not PackageActionTrigger existing)
            {
                continue;
            }

            if (custom.HandlerName.Equals(existing.HandlerName) && Equals(objA: custom.CollectionName, objB: existing.CollectionName))
            {
                if (custom.ExecuteStage < existing.ExecuteStage)
                {
                    overridden = triggers[index: i];
                }

                return true;
            }
        }

        return false;
    }
}
