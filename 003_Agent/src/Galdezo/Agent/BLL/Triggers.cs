/*
 * Keeps one entity's trigger handlers, grouped by trigger event value and sorted by Order, and
 * hands them out for dispatch. Build turns stored trigger records into handlers and publishes the
 * finished map by swapping one volatile reference, so readers never see a half-built map. Reload
 * rewrites the stored records from server data under a lock and then rebuilds. Handlers picked by
 * GetHandlers are run in the background through this instance's dispatcher.
 */
using System.Diagnostics.CodeAnalysis;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL;

public sealed class Triggers
{
    /// <summary>
    /// Entity type value for which a PackageActionTrigger is built; a record with any other entity
    /// type only produces a warning.
    /// </summary>
    private const int PackageEntityType = 10;

    private readonly TriggerHandler[] empty = Array.Empty<TriggerHandler>();
    private readonly object syncRoot = new();
    // snelle read statements met 1 write.
    private volatile Dictionary<int, List<TriggerHandler>> handlers = new();
    // Executor wordt gebruikt om type taskijes uit te voeren wanneer nodig.
    private readonly TriggerDispatcher dispatcher = new();
    // unmanaged data entity
    private readonly ICollection<Trigger> dataTriggers;

    public Entity Parent { get; }

    internal Triggers(Entity entity, ICollection<Trigger> triggers)
    {
        Parent = entity;
        dataTriggers = triggers;
        // Builds right away, so handlers is filled before the object is used; the collection is
        // kept so Reload can rewrite it in place.
        Build(triggers);
    }

    private void Build(ICollection<Trigger> triggers)
    {
        Dictionary<int, List<TriggerHandler>> onTriggers = new();

        foreach(var tsk in triggers)
        {
            if(!onTriggers.TryGetValue(tsk.Type, out List<TriggerHandler>? thisTaskTypes))
            {
                // The list is created before the entity type is checked, so an event whose
                // triggers all have unsupported entity types still gets an entry, an empty list.
                onTriggers[tsk.Type] = thisTaskTypes = new(1);
            }

            switch(tsk.Entity.Type)
            {
                case PackageEntityType:
                    thisTaskTypes.Add(new PackageActionTrigger(tsk));
                    break;

                default:
                    LogManager.Write(LogLevel.Warning, $"Got a request to create a new EntityRef {tsk.Entity.ID} for type {(EntityType)tsk.Entity.Type} but this isn't available in this session.");
                    break;
            }
        }

        // Deze geordnet zetten. Lijst met events invoeren kan met een for en dit is sneller + onnodig memory details.
        foreach(List<TriggerHandler> activities in onTriggers.Values)
        {
            // Ascending by Order, so orders 3, 1, 2 run as 1, 2, 3; List.Sort is not stable, so
            // equal orders have no fixed sequence.
            activities.Sort(static (a, b) => a.Order.CompareTo(b.Order));
        }

        // Klaar zetten voor gebruiker.
        handlers = onTriggers;
    }

    internal void Reload(ICollection<API.ServerAgent.V1.Trigger> triggers)
    {
        lock(syncRoot)
        {
            // Clears the same collection that was passed to the constructor, so the caller's
            // collection gets the new records too.
            dataTriggers.Clear();

            foreach(API.ServerAgent.V1.Trigger update in triggers)
            {
                // Settings must be a Dictionary<string, object?> at runtime, otherwise the cast
                // throws, Build is not reached and dataTriggers is left partly refilled.
                Trigger trigger = new()
                {
                    Data = (Dictionary<string, object?>)update.Settings,
                    Delay = update.Delay,
                    Entity = new()
                    {
                        ID = update.Entity,
                        Type = update.EntityType,
                        Name = null
                    },
                    Order = update.Order,
                    Type = update.Type,
                };

                dataTriggers.Add(trigger);
            }

            // Zet alles weer voor ons klaar.
            Build(dataTriggers);
        }
    }

    internal TriggerDispatcher.TriggerBatch Dispatch(EnvironmentContextToken context, IEnumerable<TriggerHandler> activities)
    {
        return dispatcher.EnqueueBatch(context, activities);
    }

    internal IEnumerable<TriggerHandler> GetHandlers(EnvironmentContextToken context, TriggerEvent value, bool log)
    {
        // Kijk naar welke triggers er zijn voor gegeven event.
        if(log)
        {
            if(context.WebSession != null)
            {
                LogManager.Write(LogLevel.Trace, $"Starting event {value} initiated by {context.Workspace?.User?.Name} - {context.WebSession.ID}.");
            }
            else if(context.UserSession != null)
            {
                LogManager.Write(LogLevel.Trace, $"Starting event {value} initiated by {context.UserSession.Name} - {context.UserSession.ID}.");
            }
            else
            {
                LogManager.Write(LogLevel.Trace, $"Starting event {value} initiated by server.");
            }
        }

        // Reads the current map once; the returned list belongs to that map, and a later rebuild
        // replaces the map rather than changing this list.
        if(handlers.TryGetValue((int) value, out List<TriggerHandler>? activities))
        {
            return activities;
        }

        // Shared empty array, so an event with no handlers costs no allocation.
        return empty;
    }

    internal void ApplySnapshots(ref Dictionary<Guid, PackageSnapshot> tasks, ExecuteContext context)
    {
        // Binnengekregen tasks filteren op triggers.

        Zone zone = Parent is Zone parentZone ? parentZone : Parent.Find<Zone>()!;

        // The zone is the parent itself or the Zone found by Find; for each package trigger, the
        // package with that ID adds its snapshot dependencies for the trigger's ExecuteStage into
        // tasks, and IDs with no package are skipped.
        foreach(KeyValuePair<int, List<TriggerHandler>> kvp in handlers)
        {
            foreach(TriggerHandler activity in kvp.Value)
            {
                if(activity is PackageActionTrigger packageTrigger)
                {
                    zone.PackageSet.Get(packageTrigger.Entity.ID)?.Snapshots.CollectDependencies(ref tasks, context, packageTrigger.ExecuteStage);
                }
            }
        }
    }

    [SuppressMessage("SonarLint", "S3267:Loops should be simplified with \"LINQ\" expressions", Justification = "Laatste check performance performance.")]
    internal IEnumerable<TriggerHandler> AllHandlers()
    {
        // The handlers reference is read when iteration starts, so a rebuild during enumeration
        // does not change what is yielded.
        foreach(var kvp in handlers)
        {
            foreach(TriggerHandler ta in kvp.Value)
            {
                yield return ta;
            }
        }
    }

    public static AgentTrigger Trigger(EnvironmentContextToken context, TriggerEvent type, bool wait = false, bool includeDevice = true)
    {
        // Wraps the event in an AgentTrigger whose execute context carries only the token; the
        // stage value is passed as is.
        AgentTrigger entityToRun = new(new(context, null, null, false, unchecked((ExecuteContextStage) 100)), type, includeDevice);

        // Any exception from starting the task is discarded, and the AgentTrigger is returned
        // either way.
        try
        {
            context.Zone.Tasks.Start(entityToRun, wait);
        }
        catch
        {
        }
        return entityToRun;
    }
}
