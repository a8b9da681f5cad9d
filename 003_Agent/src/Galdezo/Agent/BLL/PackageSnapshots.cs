using System;
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using PackageSnapshotDAL = Galdezo.Agent.DAL.PackageSnapshot;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// <para>Package local snapshots, stored together with <see cref="Galdezo.Agent.BLL.Package"/> object.</para>
    /// <para>Instance should be immutable.</para>
    /// </summary>
    public sealed class PackageSnapshots
    {
        /// <summary>
        /// Package object, for which snapshots are stored.
        /// </summary>
        private readonly Package package;
        
        /// <summary>
        /// Last delta result.
        /// </summary>
        private readonly ICollection<PackageSnapshotDAL> result;

        /// <summary>
        /// Snapshot operation lock object.
        /// </summary>
        private readonly object update = new Object();

        /// <summary>
        /// Locker snapshot operations (and write in general).
        /// It is modified only from synchronization context.
        /// </summary>
        private volatile Dictionary<Guid, PackageSnapshot> snapshots = new Dictionary<Guid, PackageSnapshot>();

        /// <summary>
        /// Create a new snapshots store instance.
        /// </summary>
        /// <param name="package">Parent package object.</param>
        /// <param name="result">Last delta result.</param>
        internal PackageSnapshots( Package package, ICollection<PackageSnapshotDAL> result )
        {
            // The parent package is stored before rebuilding because every snapshot instance is
            // constructed with a reference to it.
            this.package = package;
            // The same collection is kept so that snapshots created later by ApplyUpdate are
            // appended to this list as well.
            this.result = result;
            this.RebuildSnapshots( result );
        }

        /// <summary>
        /// Rebuild snapshot instances from snapshot representation.
        /// </summary>
        /// <param name="snapshots">Collection of snapshot representation (DAL).</param>
        private void RebuildSnapshots( ICollection<PackageSnapshotDAL> snapshots )
        {
            // A fresh dictionary is filled and then published as a whole, so readers iterating the
            // current one never see a partly built map.
            var builder = new Dictionary<Guid, PackageSnapshot>( snapshots.Count );

            foreach( var snapshot in snapshots )
            {
                // An indexer assignment lets a later entry with a duplicate ID replace the earlier
                // one instead of throwing.
                builder[snapshot.ID] = new PackageSnapshot( this.package, snapshot );
            }

            // Single reference swap on the volatile field; concurrent readers see either the old
            // or the new dictionary, never a mix.
            this.snapshots = builder;
        }

        /// <summary>
        /// Run the action sets of all snapshots.
        /// </summary>
        /// <param name="context">Package execute context.</param>
        internal void ExecuteSnapshots( ExecuteContext context )
        {
            // Iterates whichever dictionary instance is current at the start; a concurrent
            // ApplyUpdate swaps the reference and does not alter this one.
            foreach( var snapshot in this.snapshots )
            {
                snapshot.Value.RunActionSets( context );
            }
        }

        /// <summary>
        /// Get distribute(download) snapshot.
        /// Note: This will not include install and its state.
        /// </summary>
        /// <param name="context">Package execute context.</param>
        /// <returns>Snapshot instance or <c>null</c> if distribute has not been executed.</returns>
        internal PackageSnapshot GetDistributedSnapshot( ExecuteContext context )
        {
            // Only the device-wide state is read here (last argument false), so a user's download
            // progress never affects this choice.
            PackageStateStatus status = this.package.ActionStates.GetActionSetStatus( context, ActionSetType.Distribute, out int distributeVersion, false );

            // None, Failed and Continue all mean there is no finished download to reuse, so the
            // caller must download again.
            if( status == PackageStateStatus.None || status == PackageStateStatus.Failed || status == PackageStateStatus.Continue )
            {
                // Package state has not been set or has been set to failing state, download again.
                return null;
            }

            // Already execute, return snapshot matching progressively.
            return this.FindByVersion( distributeVersion );
        }

        /// <summary>
        /// Get install snapshot.
        /// </summary>
        /// <param name="context">Package execute context.</param>
        /// <param name="includeClient">Also check the state of the current user.</param>
        /// <returns>Snapshot instance or <c>null</c> if install has not been executed.</returns>
        internal PackageSnapshot GetInstallSnapshot( ExecuteContext context, bool includeClient = true )
        {
            // The device-wide install state is checked first; a user-level check below only
            // applies to per-user snapshots.
            PackageStateStatus status = this.package.ActionStates.GetActionSetStatus( context, ActionSetType.Install, out int installVersion, false );
            if( status == PackageStateStatus.None || status == PackageStateStatus.Failed || status == PackageStateStatus.Continue )
            {
                return null;
            }

            // The snapshot is resolved from the device-wide version, and its Installable mode
            // decides whether the user state also matters.
            PackageSnapshot snapshot = this.FindByVersion( installVersion );
            if( includeClient )
            {
                // Per-device or non-installable snapshots have no per-user install, so the
                // device-wide result is final.
                if( snapshot.Installable == PackageSnapshotExecuteMode.PerDevice || snapshot.Installable == PackageSnapshotExecuteMode.None )
                {
                    return snapshot;
                }

                // Get clients state.
                status = this.package.ActionStates.GetActionSetStatus( context, ActionSetType.Install, out int clientsInstallVersion, true );
                // For per-user installs the user's own state must be complete; a device-wide
                // install alone is not enough.
                if( status == PackageStateStatus.None || status == PackageStateStatus.Failed || status == PackageStateStatus.Continue )
                {
                    return null;
                }

                // Already execute, return snapshot matching progressively.
                return this.FindByVersion( clientsInstallVersion );
            }

            // With includeClient false the device-wide install snapshot is returned even for
            // per-user packages.
            return snapshot;
        }

        /// <summary>
        /// Returns snapshot based on given criteria.
        /// </summary>
        /// <param name="context">Package execute context.</param>
        /// <param name="stage">Current phase of package use.</param>
        /// <returns>Package snapshot that should be considered to execute.</returns>
        internal PackageSnapshot FindSnapshotForStage( ExecuteContext context, ExecuteContextStage stage )
        {
            // Stays null when no snapshot is eligible for the stage, including when the store is
            // empty.
            PackageSnapshot snapshot = null;

            // Picks the eligible snapshot with the lowest Type. Example: for a stage whose value
            // is 1, snapshots with Type 1 and Type 3 both qualify, and Type 1 is chosen.
            foreach( PackageSnapshot item in this.snapshots.Values )
            {
                // Only snapshots that can be executed at given state.
                if( (int)stage <= (int)item.Type )
                {
                    // On equal Type the first one met wins, and dictionary order is not defined,
                    // so ties give no stable choice.
                    if( snapshot == null || item.Type < snapshot.Type )
                    {
                        // First snapshot or one that has lower execute state.
                        snapshot = item;
                    }
                }
            }

            // The context argument is not consulted; only stage and snapshot Type decide the
            // result.
            return snapshot;
        }

        /// <summary>
        /// Get package snapshot by ID.
        ///</summary>
        /// <param name="id">Package snapshot ID.</param>
        /// <returns>Snapshot instance.</returns>
        internal PackageSnapshot FindById( Guid id )
        {
            // Unknown IDs return null rather than throwing.
            if( this.snapshots.TryGetValue( id, out var preview ) )
            {
                return preview;
            }
            return null;
        }

        /// <summary>
        /// Get snapshot matching version.
        /// </summary>
        /// <param name="version">Package version.</param>
        /// <returns>Snapshot instance or <c>null</c> if no match is found.</returns>
        internal PackageSnapshot FindByVersion( int version )
        {
            // A Development snapshot is only kept as a fallback; any other type with the same
            // version is returned at once.
            PackageSnapshot preview = null;

            foreach( var pair in this.snapshots )
            {
                if( pair.Value.Version == version )
                {
                    if( pair.Value.Type == PackageSnapshotType.Development )
                    {
                        preview = pair.Value;
                    }
                    else
                    {
                        // Returning on the first non-Development match gives it priority over any
                        // Development snapshot with the same version, whichever is iterated first.
                        return pair.Value;
                    }
                }
            }

            // Null when no snapshot has this version; otherwise the Development fallback if that
            // was the only match.
            return preview;
        }

        /// <summary>
        /// Get snapshots that should be executed at this state.
        /// </summary>
        /// <param name="snapshots">Snapshots that should be executed.</param>
        /// <param name="context">Package execute context.</param>
        /// <param name="stage">Current phase of package use.</param>
        internal void CollectDependencies( ref Dictionary<Guid, PackageSnapshot> snapshots, ExecuteContext context, ExecuteContextStage stage )
        {
            // Only one snapshot per package is added for a stage, the one FindSnapshotForStage
            // picks.
            PackageSnapshot snapshot = this.FindSnapshotForStage( context, stage );

            // Already collected IDs stop the walk, which prevents endless recursion when snapshots
            // reference each other in a cycle.
            if( snapshot == null || snapshots.ContainsKey( snapshot.ID ) )
            {
                return;
            }
            else
            {
                // Added before collecting its content, so a dependency that leads back here hits
                // the check above.
                snapshots[snapshot.ID] = snapshot;
            }

            // Content may add further snapshots of other packages into the same shared dictionary.
            snapshot.CollectContent( ref snapshots, context, stage );
        }

        /// <summary>
        /// Get all content that is defined in snapshots.
        /// </summary>
        /// <param name="context">Package execute context.</param>
        /// <param name="forceUpdate">Force content preview update.</param>
        /// <returns>Content collection.</returns>
        internal IEnumerable<ContentRef> GetContentRefs( ExecuteContext context, bool forceUpdate )
        {
            // Keyed by content ID so content shared between snapshots is returned once; the last
            // snapshot visited supplies the instance kept.
            var builder = new Dictionary<Guid, ContentRef>( 64 );

            foreach( var pair in this.snapshots )
            {
                if( pair.Value.Type == PackageSnapshotType.Archived )
                {
                    // Skip invalid snapshots.
                    continue;
                }

                foreach( var content in pair.Value.GetContentRefs( context, forceUpdate ) )
                {
                    builder[content.ID] = content;
                }
            }

            // Returns a view of the dictionary values; the set is built eagerly before returning.
            return builder.Values;
        }

        /// <summary>
        /// Get snapshot delta.
        /// </summary>
        internal IEnumerable<PackageDelta.Snapshot> GetDeltaSnapshots()
        {
            // Lazy iterator: the dictionary read here is the one current when enumeration begins,
            // not when the method is called.
            foreach( var pair in this.snapshots )
            {
                if( pair.Value.Type == PackageSnapshotType.Archived )
                {
                    // Do not transmit invalid snapshots
                    continue;
                }

                yield return pair.Value.ToDeltaSnapshot();
            }
        }

        /// <summary>
        /// External change.
        /// </summary>
        /// <param name="update">Package update result.</param>
        internal void ApplyUpdate( PackageUpdate update )
        {
            // Collects IDs whose update carries no Cleanup flag; those snapshots keep their
            // current type in the pass below.
            var cleanup = new HashSet<Guid>();

            // Serializes writers; readers are not blocked and keep using the previous dictionary
            // until the swap at the end.
            lock( this.update )
            {
                // Copy-on-write: changes go into a copy so readers of the current dictionary are
                // unaffected.
                var @new = new Dictionary<Guid, PackageSnapshot>( this.snapshots );

                // Update or create snapshots.
                foreach( var usnapshot in update.Snapshots )
                {
                    if( (usnapshot.Flags & PackageSnapshotUpdateFlag.Archive) == 0 )
                    {
                        cleanup.Add( usnapshot.ID );
                    }

                    if( (usnapshot.Flags & PackageSnapshotUpdateFlag.Updated) != 0 )
                    {
                        // The lookup uses the current dictionary, so an ID repeated within one
                        // update can create two instances, the later one stored.
                        if( !this.snapshots.TryGetValue( usnapshot.ID, out var snapshot ) )
                        {
                            var message = new PackageSnapshotDAL { ID = usnapshot.ID };
                            snapshot = new PackageSnapshot( this.package, message );
                            @new[snapshot.ID] = snapshot;
                            // The new DAL record is appended to the shared result collection so it
                            // is stored alongside the existing ones.
                            this.result.Add( message );
                        }
                        snapshot.ApplyUpdate( usnapshot );
                    }
                }

                // Snapshots not listed in the cleanup set and not already Invalid get their type
                // reset.
                foreach( var pair in @new )
                {
                    if( cleanup.Contains( pair.Key ) || pair.Value.Type == PackageSnapshotType.Archived )
                    {
                        continue;
                    }

                    pair.Value.ResetType();
                }

                // Published only after all changes are applied, so readers see the update as a
                // whole.
                this.snapshots = @new;
            }
        }
    }
}
