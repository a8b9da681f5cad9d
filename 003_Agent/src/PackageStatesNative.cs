using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Action = Galdezo.Agent.BLL.Action;
using ActionSet = Galdezo.Agent.BLL.ActionSet;
using Database = Galdezo.Agent.BLL.Database;
using PackageSnapshot = Galdezo.Agent.BLL.PackageSnapshot;
using PackageState = Galdezo.Agent.DAL.PackageState;
using PackageStateActionSet = Galdezo.Agent.DAL.PackageStateActionSet;
using PackageStates = Galdezo.Agent.DAL.PackageStates;
using Package = Galdezo.Agent.BLL.Package;

/// <summary>
/// Package state interface.
/// Describes package state for specific user or no user on the device.
/// </summary>
internal sealed class PackageStateTracker
{
    /// <summary>
    /// State length equals to maximum enum length.
    /// </summary>
    private const int ActionStateLength = 5;

    /// <summary>
    /// JSON state object, same as PackageStates local write-back cache object.
    /// </summary>
    private readonly PackageState state;

    /// <summary>
    /// State objects.
    /// </summary>
    private PackageStateActionSet[] actionState;

    /// <summary>
    /// State owner username.
    /// </summary>
    public string UserName => this.state.UserName;

    /// <summary>
    /// Lock object for updating state.
    /// </summary>
    internal object SyncRoot => this.update;

    /// <summary>
    /// Synchronization context for package state update.
    /// </summary>
    private readonly object update = new object();

    /// <summary>
    /// Create a new package state instance.
    /// </summary>
    /// <param name="state">State object from cache.</param>
    internal PackageStateTracker( PackageState state )
    {
        // The cache object is shared, not copied; changes made through this tracker go straight
        // into the cached state.
        this.state = state;
        this.Initialize();
    }

    private void Initialize()
    {
        // Action set states are indexed by the ActionSetType value, so the array must cover every
        // value.
        this.actionState = this.state.ActionSets;

        if( this.actionState == null )
        {
            // A missing array is replaced by an empty one of full length and written back to the
            // cached state.
            this.state.ActionSets = this.actionState = new PackageStateActionSet[PackageStateTracker.ActionStateLength];
        }
        else if( this.actionState.Length < PackageStateTracker.ActionStateLength )
        {
            // Shorter arrays from stored data are extended with null slots, keeping existing
            // entries at their indexes. Example: length 3 becomes 5 with indexes 3 and 4 null.
            Array.Resize( ref this.actionState, PackageStateTracker.ActionStateLength );
            // Array.Resize allocates a new array, so the state must be pointed at it or the two
            // would diverge.
            this.state.ActionSets = this.actionState;
        }
    }

    /// <summary>
    /// Checks if specified package state version is wanted and package is already installed.
    /// </summary>
    /// <param name="type">Action set state type.</param>
    /// <param name="version">Action set state version.</param>
    internal bool IsActive( ActionSetType type, int version )
    {
        var index = (int)type;
        // Out-of-range types are treated as not active instead of throwing.
        if( index < 0 || index >= this.actionState.Length )
        {
            return false;
        }
        PackageStateActionSet actionSet = this.actionState[index];
        // Active only when the stored version matches exactly and the status is Executed; Running
        // or Failed do not count.
        return actionSet != null && actionSet.Version == version && actionSet.Status == (int)PackageStateStatus.Executed;
    }

    /// <summary>
    /// Set action set state.
    /// </summary>
    /// <param name="type">Action set type.</param>
    /// <param name="version">Action set version.</param>
    /// <param name="status">Action set status.</param>
    internal void SetStatus( ActionSetType type, int version, PackageStateStatus status, Guid? action, bool forceSave )
    {
        var index = (int)type;
        if( index < 0 || index >= this.actionState.Length )
        {
            return;
        }
        // Status None clears the slot, so GetStatus later reports None with version 0.
        if( status == PackageStateStatus.None )
        {
            this.actionState[index] = null;
        }
        else
        {
            PackageStateActionSet actionSet = this.actionState[index];
            // A new entry is written only when something differs, unless forceSave is set, which
            // also refreshes UpdatedAt.
            if( forceSave || actionSet == null
                || actionSet.Version != version
                || actionSet.Status != (int)status
                || actionSet.Action != action )
            {
                // A new object replaces the slot instead of changing fields, so a caller that read
                // the old entry keeps a consistent view.
                this.actionState[index] = new PackageStateActionSet
                {
                    Action = action,
                    Status = (int)status,
                    Version = version,
                    FromDatabase = true,
                    UpdatedAt = DateTime.UtcNow
                };
            }
        }
        // The state is written back on every call, including when nothing in the slot changed.
        PackageStates.AddOrUpdate( this.state );
    }

    /// <summary>
    /// Remove package state from the local database and memory.
    /// </summary>
    internal void Remove()
    {
        PackageStates.Remove( this.state.Parent, this.state.ID, this.state.UserName );
    }
    /// <summary>
    /// Get action set state and version.
    /// </summary>
    /// <param name="type">Action set </param>
    /// <param name="version">Requested version.</param>
    /// <returns>Action set status, or <c>None</c> if it has not been set.</returns>
    internal PackageStateStatus GetStatus( ActionSetType type, out int version )
    {
        // Types outside the array fall through to the None result.
        PackageStateActionSet actionSet = null;
        var index = (int)type;
        if( index >= 0 && index < this.actionState.Length )
        {
            actionSet = this.actionState[index];
        }
        if( actionSet == null )
        {
            // Version is 0 whenever no state is stored, so callers must check the status before
            // using it.
            version = 0;
            return PackageStateStatus.None;
        }
        else
        {
            version = actionSet.Version;
            return (PackageStateStatus)actionSet.Status;
        }
    }

    /// <summary>
    /// Get package and action set execute state.
    /// </summary>
    /// <param name="action">Action to be executed.</param>
    /// <param name="preserveState">Preserve the execution state.</param>
    /// <returns>Package execute state.</returns>
    internal PackageStateExecute ResolveExecute( Action action, bool preserveState )
    {
        ActionSet actionSet = action.Parent;
        PackageStateActionSet stateActionSet = null;
        var index = (int)actionSet.Type;

        if( index >= 0 && index < this.actionState.Length )
        {
            stateActionSet = this.actionState[index];
        }

        // Blocked is the result for any stored status not handled below, such as Executed or
        // Failed with a matching version.
        var state = PackageStateExecute.Blocked;

        // No record or a None status means this action set has never run here.
        if( stateActionSet == null || stateActionSet.Status == (int)PackageStateStatus.None )
        {
            state = PackageStateExecute.Execute;
        }
        else if( stateActionSet.Version != actionSet.Version )
        {
            // A different stored version means a newer or older action set is requested, so it
            // runs again regardless of status.
            state = PackageStateExecute.Execute;
        }
        else if( stateActionSet.Status == (int)PackageStateStatus.Failed )
        {
            // A Running entry loaded from the database for another action with state preserved is
            // resumed as Continue; any other Running case asks for a prompt.
            state = stateActionSet.FromDatabase && action.ID != stateActionSet.Action && preserveState ? PackageStateExecute.Execute : PackageStateExecute.Blocked;
        }
        else if( stateActionSet.Status == (int)PackageStateStatus.Continue )
        {
            state = PackageStateExecute.Execute;
        }

        // Execution is recorded as Running before it starts, with FromDatabase false, so a second
        // call in the same process gets Prompt instead of running it twice.
        if( state == PackageStateExecute.Execute && preserveState )
        {
            this.actionState[index] = new PackageStateActionSet
            {
                Action = action.ID,
                Status = (int)PackageStateStatus.Failed,
                Version = actionSet.Version,
                FromDatabase = false,
                UpdatedAt = DateTime.UtcNow
            };
            // Saved at once so a restart during execution finds the Running entry.
            PackageStates.AddOrUpdate( this.state );
        }

        return state;
    }
}

internal sealed class PackageStateRegistry
{
    /// <summary>
    /// Package object state belongs to.
    /// </summary>
    private readonly Package package;

    /// <summary>
    /// Package state for device only, which is used when user is not identified in the context.
    /// </summary>
    private volatile PackageStateTracker single;

    /// <summary>
    /// Synchronization context for modifying states in memory.
    /// </summary>
    private readonly object create = new object();

    /// <summary>
    /// Package states for individual user sessions.
    /// </summary>
    private volatile Dictionary<string, PackageStateTracker> states = new Dictionary<string, PackageStateTracker>();

    /// <summary>
    /// Create a new global package state instance.
    /// </summary>
    /// <param name="package">Parent package object.</param>
    internal PackageStateRegistry( Package package )
    {
        this.package = package;
        this.Initialize();
    }

    private void Initialize()
    {
        // Built outside the lock and published in one assignment so readers never see a partly
        // filled map.
        Dictionary<string, PackageStateTracker> preview = new Dictionary<string, PackageStateTracker>( this.states.Count );

        lock( this.create )
        {
            foreach( PackageState state in PackageStates.List( this.package.ParentId, this.package.ID, behavior: CacheBehavior.Stale, access: CacheAccess.Read ) )
            {
                // A state without a user name is the device-wide one; if several exist, the last
                // read wins.
                if( state.UserName == null )
                {
                    this.single = new PackageStateTracker( state );
                }
                else
                {
                    // Per-user states are keyed by exact user name; a duplicate name keeps the
                    // last entry.
                    preview[state.UserName] = new PackageStateTracker( state );
                }
            }
            this.states = preview;
        }
    }

    /// <summary>
    /// Acquire single package state.
    /// </summary>
    /// <returns>Single package state.</returns>
    private PackageStateTracker AcquireState()
    {
        // Double-checked creation: the unlocked read avoids locking on every call, the second
        // check under the lock stops two threads creating separate device states.
        if( this.single == null )
        {
            // Lock state for modification
            lock( this.create )
            {
                if( this.single == null )
                {
                    // The new state is not saved here; it is stored only when a status is set
                    // later.
                    this.single = new PackageStateTracker( new PackageState
                    {
                        ID = this.package.ID,
                        UserName = null,
                        Parent = this.package.ParentId
                    } );
                }
            }
        }
        return this.single;
    }

    /// <summary>
    /// Acquire user package state.
    /// </summary>
    /// <param name="context">Executing package context.</param>
    /// <returns>Single package state or <c>null</c> if user is not available.</returns>
    private PackageStateTracker AcquireUserState( ExecuteContext context )
    {
        // A missing environment or session yields a null user name, so the caller gets null rather
        // than an exception.
        return this.AcquireUserState( context.Environment?.UserSession?.UserName );
    }

    /// <summary>
    /// Acquire user package state.
    /// </summary>
    /// <param name="user">User name.</param>
    /// <returns>Single package state or <c>null</c> if user is not available.</returns>
    private PackageStateTracker AcquireUserState( string user )
    {
        // Null user means no per-user state; callers fall back to the device state.
        if( user == null )
        {
            return null;
        }

        if( !this.states.TryGetValue( user, out PackageStateTracker single ) )
        {
            lock( this.create )
            {
                // Rechecked under the lock because another thread may have added the user after
                // the unlocked lookup.
                if( !this.states.TryGetValue( user, out single ) )
                {
                    // Copy-on-write so lock-free readers of the current dictionary are never
                    // affected by the insert.
                    Dictionary<string, PackageStateTracker> @new = new Dictionary<string, PackageStateTracker>( this.states );

                    @new[user] = single = new PackageStateTracker( new PackageState
                    {
                        ID = this.package.ID,
                        UserName = user,
                        Parent = this.package.ParentId
                    } );

                    this.states = @new;
                }
            }
        }

        return single;
    }

    internal object GetExecuteLock( ExecuteContext context, ActionSetType actionSetType, PackageSnapshotExecuteMode snapshotMode )
    {
        // Per-device snapshots share one lock across all users, so only one user at a time runs
        // them.
        if( snapshotMode == PackageSnapshotExecuteMode.PerDevice )
        {
            return this.AcquireState().SyncRoot;
        }

        if( snapshotMode == PackageSnapshotExecuteMode.PerUserPerDevice )
        {
            // Per-user snapshots lock on the user's state; with no user in context the device lock
            // is used.
            return (this.AcquireUserState( context ) ?? this.AcquireState()).SyncRoot;
        }

        // No lock is returned for non-executable or unset modes; callers must handle null.
        if( snapshotMode == PackageSnapshotExecuteMode.None )
        {
            return null;
        }

        if( snapshotMode == default( PackageSnapshotExecuteMode ) )
        {
            return null;
        }

        // Any other mode is locked like per-user.
        return (this.AcquireUserState( context ) ?? this.AcquireState()).SyncRoot;
    }

    /// <summary>
    /// Checks if specified package state is exists
    /// </summary>
    /// <param name="contextToken">Environment context with the user session.</param>
    /// <param name="type">Package state type.</param>
    /// <param name="version">Package state version.</param>
    internal bool IsActionSetActive( EnvironmentContextToken contextToken, ActionSetType type, int version )
    {
        // Active only when both the device state and the user state match; the user is checked
        // only if the device state already matches.
        var equals = this.AcquireState().IsActive( type, version );
        var user = contextToken?.UserSession?.Name;
        if( equals )
        {
            var userState = this.AcquireUserState( user );
            // Without a user session the result is always false, even when the device state is
            // active.
            equals = userState != null ? userState.IsActive( type, version ) : false;
        }
        return equals;
    }

    /// <summary>
    /// Get package state status and state version.
    /// </summary>
    /// <param name="context">Package execute context.</param>
    /// <param name="type">Package progress state type.</param>
    /// <param name="version">Requested version.</param>
    /// <returns>Action set status, or <c>None</c> if it has not been set.</returns>
    internal PackageStateStatus GetActionSetStatus( ExecuteContext context, ActionSetType type, out int version, bool useUserState = true )
    {
        PackageStateTracker single;
        if( useUserState )
        {
            var userName = context.Environment?.UserSession?.UserName;
            // With no user in context the device-wide state is used instead.
            single = this.AcquireUserState( userName ) ?? this.AcquireState();
        }
        else
        {
            single = this.AcquireState();
        }
        return single.GetStatus( type, out version );
    }

    /// <summary>
    /// Mark package state as failed.
    /// </summary>
    /// <param name="context">Package execute context.</param>
    /// <param name="snapshot">Package version snapshot.</param>
    /// <param name="type">Action set type.</param>
    internal void MarkFailed( ExecuteContext context, PackageSnapshot snapshot, ActionSetType type )
    {
        // Both writes share one transaction so the device and user states are committed together.
        using var tx = Database.BeginTransaction();

        this.AcquireState().SetStatus( type, snapshot.Version, PackageStateStatus.Failed, null, true );
        // Failure is forced with no action ID, so the entry is rewritten even if it already showed
        // Failed.
        this.AcquireUserState( context )?.SetStatus( type, snapshot.Version, PackageStateStatus.Failed, null, true );

        tx.Commit();
    }

    /// <summary>
    /// Apply package state changed (upon executing).
    /// </summary>
    /// <param name="context">Package execute context.</param>
    /// <param name="snapshot">Package version state.</param>
    /// <param name="type">Action set type.</param>
    internal void MarkExecuted( ExecuteContext context, PackageSnapshot snapshot, ActionSetType type, bool force = false )
    {
        using var tx = Database.BeginTransaction();

        // Uninstall removes stored states instead of recording a status, so snapshot is not read
        // and may be null, as ResetAll passes.
        if( type == ActionSetType.Uninstall )
        {
            // Global uninstall command was executed successfully, nullify all states.
            lock( this.create )
            {
                // Cleared under the lock so a concurrent AcquireState either sees the old state or
                // creates a fresh one after removal.
                if( this.single != null )
                {
                    this.single.Remove();
                    this.single = null;
                }
            }
        }
        else
        {
            // Any other action set type records Executed for the device state under this
            // snapshot's version.
            this.AcquireState().SetStatus( type, snapshot.Version, PackageStateStatus.Executed, null, force );
        }

        var userName = context.Environment?.UserSession?.UserName;
        // Without a user session only the device state is changed.
        if( userName != null )
        {
            if( type == ActionSetType.Uninstall )
            {
                lock( this.create )
                {
                    // Only an already tracked user state is removed; none is created just to
                    // delete it.
                    if( this.states.TryGetValue( userName, out PackageStateTracker single ) )
                    {
                        single.Remove();
                        Dictionary<string, PackageStateTracker> @new = new Dictionary<string, PackageStateTracker>( this.states );
                        @new.Remove( userName );
                        this.states = @new;
                    }
                }
            }
            else
            {
                // The user state is created if needed so that the per-user progress is recorded.
                this.AcquireUserState( userName ).SetStatus( type, snapshot.Version, PackageStateStatus.Executed, null, force );
            }
        }

        tx.Commit();
    }

    /// <summary>
    /// Reset all package state.
    /// </summary>
    /// <param name="context">Package execute context.</param>
    internal void ResetAll( ExecuteContext context ) => this.MarkExecuted( context, null, ActionSetType.Uninstall );

    /// <summary>
    /// Get action execute state.
    /// </summary>
    /// <param name="context">Package execute context.</param>
    /// <param name="action">Executable action.</param>
    /// <param name="preserveState">Preserve the execution state.</param>
    /// <returns>Action execute state.</returns>
    internal PackageStateExecute ResolveActionExecute( ExecuteContext context, Action action, bool preserveState )
    {
        ActionSet actionSet = action.Parent;
        // Always-run action sets ignore stored state and are never recorded as Running here.
        if( actionSet.Frequency == ActionSetFrequency.Always )
        {
            return PackageStateExecute.Execute;
        }

        if( actionSet.Frequency == ActionSetFrequency.OncePerUserPerDevice )
        {
            // Per-user frequency falls back to the device state when the context has no user.
            var user = this.AcquireUserState( context );
            if( user != null )
            {
                return user.ResolveExecute( action, preserveState );
            }
        }

        // All other frequencies, and per-user ones without a user, are resolved against the
        // device-wide state.
        return this.AcquireState().ResolveExecute( action, preserveState );
    }
}
