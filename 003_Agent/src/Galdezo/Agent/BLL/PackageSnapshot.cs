/*
 * Wraps a stored package snapshot record and builds from it a filter, a variable set and five
 * action-set runners, one per action-set type. Those runners and the filter feed content
 * collection (CollectContent, GetContentRefs, ProcessContents) and execution (StartTask,
 * ExecuteActionSet). Permission checks and uninstall decisions ask the parent package's action
 * states about this snapshot's version. ApplyUpdate overwrites the record from a server update and
 * then reruns Init, so every derived object is rebuilt from the new data.
 */
namespace Galdezo.Agent.BLL;

using System.Collections.Generic;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Logger;
using ContentRef = Galdezo.Agent.Shared.ContentRef;


public sealed class PackageSnapshot : Entity<System.Guid>
{
    // The "real" state
    readonly DAL.PackageSnapshot model;

    /// <summary>
    /// Owning package, used for action-state queries, the log message, finding other snapshots by
    /// version and locating the zone that starts tasks.
    /// </summary>
    readonly Package parent;

    // The filter for this package snapshot.
    EntityFilter filters;

    // The corresponding variables.
    Variables variables;


    public override System.Guid ID => model.ID;

    public override Entity Parent => parent;

    public string Name => model.Name;

    public PackageSnapshotType Type => (PackageSnapshotType)model.Type;

    public int Version => model.Version;


    public EntityFilter Filters => filters;

    /// <summary>
    /// The five mode properties read the runner at the index equal to the cast ActionSetType value
    /// that Init gave it, so each index must match that enum's order.
    /// </summary>
    public PackageSnapshotExecuteMode Distributable => actionSets[0].ForceMode;

    public PackageSnapshotExecuteMode Installable => actionSets[1].ForceMode;

    public PackageSnapshotExecuteMode Launchable => actionSets[2].ForceMode;

    public PackageSnapshotExecuteMode Repairable => actionSets[4].ForceMode;

    public PackageSnapshotExecuteMode Uninstallable => actionSets[3].ForceMode;

    internal Variables VariableSet { get => variables; private set => variables = value; }

    /// <summary>
    /// Always five runners; slot i holds the runner built for (ActionSetType)i, and Init replaces
    /// all of them on every call.
    /// </summary>
    readonly PackageSnapshotActionRunner[] actionSets = new PackageSnapshotActionRunner[5];

    internal PackageSnapshot(Package parent, DAL.PackageSnapshot model)
    {
        this.parent = parent;
        this.model = model;

        // Init reads the model, so it has to run after both fields are assigned.
        this.Init();
    }



    /// <summary>
    /// True when distribution is not forced for this snapshot, or when the parent reports the
    /// Distribute set active for this version.
    /// </summary>
    internal bool CanDistribute(EnvironmentContextToken context) => this.Distributable == PackageSnapshotExecuteMode.None // Not distributable
                                                                      || this.parent.ActionStates.IsActionSetActive(context, ActionSetType.Distribute, this.model.Version);

    internal bool CanInstall(EnvironmentContextToken context) => this.CanDistribute(context) && this.Installable == PackageSnapshotExecuteMode.None || this.parent.ActionStates.IsActionSetActive(context, ActionSetType.Install, this.model.Version);

    /// <summary>
    /// Repair needs a repair mode other than None and an active Distribute state for this version.
    /// </summary>
    internal bool CanRepair(EnvironmentContextToken context) => (this.Repairable != PackageSnapshotExecuteMode.None) && this.parent.ActionStates.IsActionSetActive(context, ActionSetType.Distribute, this.model.Version);

    /// <summary>
    /// Uninstall needs an uninstall mode other than None and an active Install state for this
    /// version.
    /// </summary>
    internal bool CanUninstall(EnvironmentContextToken context) => (this.Uninstallable != PackageSnapshotExecuteMode.None) && this.parent.ActionStates.IsActionSetActive(context, ActionSetType.Install, this.model.Version);

    private void Init()
    {
        this.filters = new EntityFilter(this.model.Filters);
        this.VariableSet = new Variables(this, this.model.Variables);
        for (int i = 0; i < this.actionSets.Length; ++i)
        {
            // Each runner gets the full list of stored action sets together with its own type.
            this.actionSets[i] = new PackageSnapshotActionRunner(this, (ActionSetType)i, this.model.ActionSets);
        }
    }




    /// <summary>
    /// Asks each of the five runners in turn to resolve its execute mode for the given context.
    /// </summary>
    internal void RunActionSets(ExecuteContext context)
    {
        for (int i = 0; i < this.actionSets.Length; ++i)
        {
            this.actionSets[i].ResolveExecuteModes(context);
        }
    }

    internal void CollectContent(ref Dictionary<System.Guid, PackageSnapshot> filters, ExecuteContext context, ExecuteContextStage stage)
    {
        // When the filter predicts no match for this context, only explicitly referenced snapshots
        // are collected, both by the filter and by every runner.
        bool explicitOnly = this.filters.Predict(context) == FilterPredictResult.NoMatch;
        this.filters.ApplySnapshots(ref filters, context, stage, explicitOnly);
        for (int i = 0; i < this.actionSets.Length; ++i)
        {
            this.actionSets[i].UpdateSnapshots(ref filters, context, stage, explicitOnly);
        }
    }

    /// <summary>
    /// Merges content references from the filter and all runners into one dictionary keyed by ID,
    /// so each ID appears once. Later entries overwrite earlier ones: a runner's reference replaces
    /// a filter reference with the same ID, and a later runner's replaces an earlier one's.
    /// </summary>
    internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, bool explicitOnly)
    {
        bool explicitAll = this.filters.Predict(context) == FilterPredictResult.NoMatch;
        // Initial capacity only; the dictionary grows past 16 if needed.
        Dictionary<System.Guid, ContentRef> triggers = new Dictionary<System.Guid, ContentRef>(16);

        foreach (ContentRef trigger in this.filters.EnumerateContent(context, explicitAll, explicitOnly))
        {
            triggers[trigger.ID] = trigger;
        }


        for (int i = 0; i < this.actionSets.Length; ++i)
        {
            foreach (var trigger in this.actionSets[i].EnumerateContent(context, explicitAll, explicitOnly))
            {
                triggers[trigger.ID] = trigger;
            }
        }

        return triggers.Values;
    }

    internal void ProcessContents(ExecuteContext context, bool execute = true)
    {
        EnvironmentContextToken state = EnvironmentContextToken.Get(context);
        // Passes explicitOnly false, so every collected reference is fetched through the zone's
        // content store.
        foreach (ContentRef triggerRef in this.GetContentRefs(context, false))
        {
            state.Zone.Contents.Get(state, triggerRef).EnsureFetched(context, execute);
        }
    }

    internal Task StartTask(ExecuteContext context, ActionSetType type, string reason, bool execute = false, ExecuteContextStage? stage = null)
    {
        Package package = this.Parent as Package;
        Zone zone = package.Find<Zone>();

        Task task = null;
        // A snapshot whose Type is the default, as after ResetType, runs in stage 100; otherwise
        // the snapshot Type's numeric value is used as the stage.
        stage ??= this.Type == default(PackageSnapshotType) ? (ExecuteContextStage)100 : (ExecuteContextStage)this.Type;
        switch (type)
        {
            case ActionSetType.Distribute:
                task = new PackageDistribute(context, package, this, null, null, stage.Value, true);
                break;
            case ActionSetType.Install:
                task = new PackageInstall(context, package, this, null, null, stage.Value, true);
                break;
            case ActionSetType.Launch:
                task = new PackageLaunch(context, package, this, reason, null, stage.Value, false);
                break;
            case ActionSetType.Repair:
                task = new PackageRepair(context, package, this, reason, null, stage.Value, true);
                break;
            case ActionSetType.Uninstall:
                task = new PackageUninstall(context, package, this, null, null, stage.Value, true);
                break;
        }
        // Action-set types without a case get no task, and nothing is started.
        if (task == null)
            return null;

        zone.Tasks.Start(task, execute);
        return task;
    }

    internal int ExecuteActionSet(ExecuteContext context, ActionSetType type, string reason = null)
    {
        // Development-stage snapshots without Force log a warning and continue under a new context
        // built with its last argument set to true.
        if (this.Type == PackageSnapshotType.Development && !context.Force)
        {
            LogManager.Write(LogLevel.Warning, $"Package {this.parent.Name} (id: {this.parent.ID}) has reached a deadend on version {this.Version} in stage {this.Type}. Please increment its version, or mark the stage as non-development.");

            // Bypass deduplication, since we do want this package to execute, for verification purposes.
            context = new ExecuteContext(context, null, null, true);
        }

        if (type == ActionSetType.Uninstall)
        {
            // Asks the parent which installed version can be uninstalled; uninstallableVersion is
            // only used when the status is Continue.
            if (this.parent.ActionStates.GetActionSetStatus(context, ActionSetType.Uninstall, out int uninstallableVersion, false) == PackageStateStatus.Continue)
            {
                // Can uninstall elegantly
                if (this.Version == uninstallableVersion)
                {
                    return this.actionSets[(int)type].Execute(context, reason);
                }
                else
                {
                    // Uninstall older version
                    this.parent.Snapshots.FindByVersion(uninstallableVersion)?.ExecuteActionSet(context, ActionSetType.Uninstall);
                }
            }
        }
        else if (type == ActionSetType.Install)
        {
            // Install first runs Distribute, and Launch first runs Install, which in turn runs
            // Distribute. Each prerequisite adds one to the progress total, so Launch adds two.
            context.Progress.Total++;
            this.ExecuteActionSet(context, ActionSetType.Distribute);
        }
        else if (type == ActionSetType.Launch)
        {
            context.Progress.Total++;
            this.ExecuteActionSet(context, ActionSetType.Install);
        }
        else if (type == ActionSetType.Repair && this.Repairable == PackageSnapshotExecuteMode.ForceInstall)
        {
            // When repair mode is ForceInstall, Repair is replaced by Install under a new context
            // built with its last argument set to true, and the Install result is returned.
            ExecuteContext forceContext = new ExecuteContext(context, null, null, true);
            return this.ExecuteActionSet(forceContext, ActionSetType.Install);
        }

        return this.actionSets[(int)type].Execute(context, reason);
    }

    internal void ResetType()
    {
        // Resets the stored type to its default, which makes StartTask fall back to stage 100.
        this.model.Type = default;
    }


    internal PackageDelta.Snapshot ToDeltaSnapshot()
    {
        // Carries only the ID and ETag of the stored record.
        return new Galdezo.API.ServerAgent.V1.PackageDelta.Snapshot()
        {
            ID = this.model.ID,
            ETag = this.model.ETag
        };
    }



    internal void ApplyUpdate(PackageUpdate.Snapshot snapshot)
    {
        this.model.Name = snapshot.Data.Name;
        this.model.Type = snapshot.Data.Stage;
        this.model.Version = snapshot.Data.Version;
        this.model.CreatedAt = snapshot.Data.CreatedAt;
        this.model.ModifiedAt = snapshot.Data.ModifiedAt;
        this.model.ETag = snapshot.ETag;

        this.model.Filters = EntityFilter.ToDalFilters(snapshot.Data.Filters);
        this.VariableSet.ReplaceVariables(snapshot.Data.Variables);

        // Action sets and attributes are cleared and rebuilt from the update, so entries missing
        // from the update are dropped.
        this.model.ActionSets.Clear();
        foreach (Galdezo.API.ServerAgent.V1.ActionSet actionSet in snapshot.Data.ActionSets)
        {
            this.model.ActionSets.Add(ActionSet.ToDataModel(actionSet));
        }

        this.model.Attributes.Clear();
        foreach (Galdezo.API.ServerAgent.V1.Attribute attribute in snapshot.Data.Attributes)
        {
            this.model.Attributes.Add(Attribute.ToDataAttribute(attribute));
        }

        // Recreate all values from this object.
        this.Init();
    }
}
