/*
 * Works out which package snapshots a connector push should carry and how each compares with what
 * was last pushed. List builds an initial selection, either every package in the connector's zone
 * at one stage or the packages unlocked for the push's identities and their memberships, with
 * ConditionalAdd keeping the lowest stage value per package. It then follows dependencies pass by
 * pass into further revisions, reads the snapshot versions recorded in the connector's linked
 * attributes, and yields each selected snapshot as New, Synchronized or Changed, then the recorded
 * packages that fell out of the selection. Get and Update rescan List on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.BLL.TaskHandlers;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
    public class ConnectorPushScopedPackages : EntityCollection<Guid, ConnectorPush.PackageScope>
    {
        #region Construction

        /// <summary>
        /// Guid of the owning connector; it resolves Parent and also builds the attribute name and
        /// link key that List reads recorded push versions from.
        /// </summary>
        private Guid parentId;

        private ConnectorPushScopedPackages(Guid parent)
        {
            parentId = parent;
        }

        /// <summary>
        /// Gets the singleton instance of this class for a specific parent.
        /// </summary>
        /// <param name="parent">Parent</param>
        internal static ConnectorPushScopedPackages Instance(Guid parent)
        {
            return Singleton<Guid, ConnectorPushScopedPackages>.Instance(parent, parentValue => new ConnectorPushScopedPackages(parentValue));
        }

        #endregion

        #region Authorization

        /// <summary>
        /// Authorization mode for this entity.
        /// </summary>
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        #endregion

        #region Methods

        /// <inheritdoc />
        public override IEntity Parent => Entities.Get<Connector>(EnvironmentContext.Current?.Elevated, parentId);

        /// <summary>
        /// Puts the package's snapshot for the given stage into the selection unless the selection
        /// already holds that package at an equal or lower stage value, so repeated calls for one
        /// package keep the lowest stage that yields a snapshot at Development or above. Null
        /// packages and packages with no qualifying snapshot leave the selection unchanged.
        /// </summary>
        private void ConditionalAdd(Dictionary<Guid, PackageSnapshot> selection, Package package, PackageEntitlementStage stage)
        {
            if (package == null)
            {
                return;
            }

            if (selection.TryGetValue(package.ID, out PackageSnapshot existingSnapshot) && (PackageEntitlementStage)existingSnapshot.Type <= stage)
            {
                return;
            }

            PackageSnapshot snapshot = package.Snapshots.Select(stage);

            // Verify that the snapshot is sufficiently staged
            if (snapshot == null || (PackageEntitlementStage)snapshot.Type < PackageEntitlementStage.Development)
            {
                return;
            }

            // Skip this snapshot if the selection already holds one of an equal or lower stage
            if (selection.TryGetValue(package.ID, out existingSnapshot) && existingSnapshot.Type <= snapshot.Type)
            {
                return;
            }

            selection[package.ID] = snapshot;
        }

        /// <inheritdoc />
        public override IEnumerable<ConnectorPush.PackageScope> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // No zone above the connector means no packages, so nothing is yielded.
            Zone zone = Parent.Find<Zone>();
            if (zone == null)
            {
                yield break;
            }

            ConnectorPush push = Parent as ConnectorPush;

            // Revision 0 holds the directly selected snapshots; each dependency pass appends one
            // more dictionary, and a package is held in at most one of them at a time.
            List<Dictionary<Guid, PackageSnapshot>> revisions = new List<Dictionary<Guid, PackageSnapshot>>
            {
                new Dictionary<Guid, PackageSnapshot>()
            };

            int revision = 0;

            Dictionary<Guid, List<Package>> dependencies = new Dictionary<Guid, List<Package>>();
            // Starts as every package ID with a recorded push version; entries are removed as they
            // match a selected snapshot, so only packages pushed before but no longer selected
            // remain at the end.
            Dictionary<Guid, int> outOfScopePackages = new Dictionary<Guid, int>();

            if (push.Scoping.Unscoped)
            {
                PackageEntitlementStage stage = push.Scoping.UnscopedStage;

                // When scoped is not scoped, include all snapshots
                foreach (Package package in zone.Packages.List())
                {
                    ConditionalAdd(revisions[revision], package, stage);
                }
            }
            else
            {
                // The set passes each identity once; memberships are added one level deep, as the
                // added membership IDs are not expanded further.
                HashSet<string> identityIdCollection = new HashSet<string>();

                // Expand identities into memberships
                foreach (string identityId in push.Scoping.Identities)
                {
                    Identity identity = zone.Identities.Get(EnvironmentContext.System, identityId, CacheBehavior.Default, CacheAccess.Default);
                    identityIdCollection.Add(identity.ID);

                    if (identity is User user)
                    {
                        foreach (string membershipId in user.Memberships)
                        {
                            identityIdCollection.Add(membershipId);
                        }
                    }
                    else if (identity is Group group)
                    {
                        foreach (string membershipId in group.Memberships)
                        {
                            identityIdCollection.Add(membershipId);
                        }
                    }
                }

                // Add explicit entitlements
                foreach (KeyValuePair<Guid, PackageEntitlements.Unlocken> entitlement in PackageEntitlements.GetUnlocked(zone.ID, identityIdCollection.ToArray()))
                {
                    // Skips the package lookup when the selection already holds this package at an
                    // equal or lower stage.
                    if (revisions[revision].TryGetValue(entitlement.Key, out PackageSnapshot existingSnapshot) && (PackageEntitlementStage)existingSnapshot.Type <= entitlement.Value.Stage)
                    {
                        continue;
                    }

                    Package package = zone.Packages.Get(EnvironmentContext.System, entitlement.Key);
                    if (package == null)
                    {
                        continue;
                    }

                    ConditionalAdd(revisions[revision], package, entitlement.Value.Stage);
                }
            }

            List<PackageSnapshot> rebuildSnapshots;

            // Add implicit entitlements
            for (List<PackageSnapshot> snapshots = new List<PackageSnapshot>(revisions[revision].Values); snapshots.Count > 0; snapshots = rebuildSnapshots)
            {
                // Each pass opens a new revision for the dependencies of the snapshots found in
                // the previous pass; the loop ends once a pass finds none.
                revisions.Add(new Dictionary<Guid, PackageSnapshot>());
                revision++;

                rebuildSnapshots = new List<PackageSnapshot>();

                foreach (PackageSnapshot snapshot in snapshots)
                {
                    dependencies[snapshot.ParentId] = snapshot.GetPackageDependencies(true).ToList();

                    foreach (Package packageInSnapshot in dependencies[snapshot.ParentId])
                    {
                        // A dependency is taken at the same stage as the snapshot that needs it.
                        PackageSnapshot rebuildSnapshot = packageInSnapshot.Snapshots.Select((PackageEntitlementStage)snapshot.Type);

                        // Remove package from previous revisions
                        for (int previousRevision = 0; previousRevision < revisions.Count; previousRevision++)
                        {
                            // Because every revision, the current one included, is cleared of the
                            // package first, it ends up only in the last revision that reached it.
                            // Example: A needs B and C, and B needs C; pass 1 puts B and C in
                            // revision 1, pass 2 moves C to revision 2.
                            if (revisions[previousRevision].ContainsKey(packageInSnapshot.ID))
                            {
                                revisions[previousRevision].Remove(packageInSnapshot.ID);
                            }
                        }

                        revisions[revision][packageInSnapshot.ID] = rebuildSnapshot;
                        rebuildSnapshots.Add(rebuildSnapshot);
                    }
                }
            }

            // Retrieve status
            string settingName = ConnectorPush.AttributeIdentifier + parentId;

            // Only the attribute whose ID matches the connector's push attribute name, ignoring
            // case, carries a version; its Parent is used as the package ID that version belongs
            // to.
            foreach (DAL.EntityAttribute attribute in DAL.EntityAttributes.Linked(parentId, behavior, access))
            {
                if (!attribute.ID.Equals(settingName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (new EntityAttribute(attribute).Settings.TryGetValue(ConnectorPush.AttributeSnapshotVersion, out object setting))
                {
                    outOfScopePackages[attribute.Parent] = Convert.ToInt32(setting);
                }
            }

            // Return all packages in the selection
            for (revision = revisions.Count - 1; revision >= 0; revision--)
            {
                // Revisions are read from last to first so dependencies come out before the
                // packages that need them; with the example above the order is C, B, A.
                foreach (PackageSnapshot snapshot in revisions[revision].Values)
                {
                    ConnectorPush.PackageScopeState state;

                    if (outOfScopePackages.ContainsKey(snapshot.ParentId))
                    {
                        // Synchronized when the recorded version equals this snapshot's; removing
                        // the entry keeps the package out of the out-of-scope list below.
                        state = outOfScopePackages[snapshot.ParentId] == snapshot.Version ? ConnectorPush.PackageScopeState.Synchronized : ConnectorPush.PackageScopeState.Changed;
                        outOfScopePackages.Remove(snapshot.ParentId);
                    }
                    else
                    {
                        state = ConnectorPush.PackageScopeState.New;
                    }

                    yield return new ConnectorPush.PackageScope
                    {
                        State = state,
                        Package = (snapshot.Parent as Package),
                        Snapshot = snapshot,
                        Dependencies = dependencies.ContainsKey(snapshot.ParentId) ? dependencies[snapshot.ParentId] : new List<Package>()
                    };
                }
            }

            // Whatever remains was recorded before but is not selected now; these come last with
            // no snapshot and no dependencies.
            foreach (Package package in zone.Packages.List(context, outOfScopePackages.Keys, behavior, access))
            {
                yield return new ConnectorPush.PackageScope
                {
                    State = ConnectorPush.PackageScopeState.OutOfScope,
                    Package = package,
                    Snapshot = null,
                    Dependencies = new List<Package>()
                };
            }
        }

        /// <inheritdoc />
        public override ConnectorPush.PackageScope Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Rebuilds the whole list on each call and matches on the snapshot ID, not the package
            // ID; out-of-scope entries have no snapshot and never match, and an unknown ID gives
            // null.
            foreach (ConnectorPush.PackageScope scope in List(context, behavior, access))
            {
                if (scope.Snapshot != null && scope.Snapshot.ID.Equals(id))
                {
                    return scope;
                }
            }

            return null;
        }

        #endregion

        #region REST methods

        /// <summary>
        /// Updates the snapshot.
        /// </summary>
        [Rest.RestOperation(Type = RestOperationKind.Action)]
        public Task Update(RestRequestContext request, Guid id)
        {
            return Update(request.Session as EnvironmentContext, id);
        }

        public Task Update(EnvironmentContext context, Guid id)
        {
            ConnectorPush push = Parent as ConnectorPush;

            // Starts a push task for the first scope whose own ID matches, passing its package and
            // snapshot; for an out-of-scope entry that snapshot is null. Returns null when nothing
            // matches.
            foreach (ConnectorPush.PackageScope scope in List(context))
            {
                if (!scope.ID.Equals(id))
                {
                    continue;
                }

                return PushPackage.Create(context, push, scope.Package, scope.Snapshot);
            }

            return null;
        }

        #endregion
    }
}
