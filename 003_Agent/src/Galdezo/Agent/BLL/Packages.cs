using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Json.Db;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    public sealed class Package : Entity<Guid, DAL.Package>
    {
        private readonly Entity<Guid>             _parent;
        private             PackageStateRegistry  _actionStates;
        private             PackageSnapshots      _snapshots;

        /// <summary>
        /// This is the ID of the package.
        /// </summary>
        public override Guid ID => data.ID;

        /// <summary>
        /// This is the name of the package.
        /// </summary>
        public String Name => data.Name;
        /// <summary>
        /// This is the entity type of the package.
        /// Use this to define what icon to use for the package.
        /// </summary>
        public EntityType EntityType => (EntityType) data.EntityType;
        /// <summary>
        /// This is the type of the package, used to identify which executor should be used to execute the package.
        /// 
        /// Exmaples:
        /// Service/Executable
        /// Service/PowerShell
        /// </summary>
        public String Type => data.Type;
        /// <summary>
        /// This property defines if the package is available while the zone / device is offline.
        /// </summary>
        public Boolean Offline => data.Offline;
        /// <summary>
        /// This property defines if the package will be used or ignored by the system when an action is executed.
        /// </summary>
        public Boolean Enabled => data.Enabled;

        /// <summary>
        /// This is the manager that'll manage the package versions.
        /// Only internal usage.
        /// </summary>
        internal PackageStateRegistry ActionStates
        {
            get => _actionStates;
            private set => _actionStates = value;
        }

        /// <summary>
        /// This is the snapshots of the package.
        /// </summary>
        internal PackageSnapshots Snapshots
        {
            get => _snapshots;
            private set => _snapshots = value;
        }

        /// <summary>
        /// This is the zone that contains the package.
        /// </summary>
        public override Entity Parent => _parent;

        /// <summary>
        /// Only internal usage to identify in which zone the package resides.
        /// </summary>
        internal Guid ParentId => data.Parent;

        internal Boolean IsSpecialEntity => EntityType == EntityType.System;

        #region Constructors
        internal Package(Zone zone, DAL.Package data) : base(data)
        {
            _parent = zone;

            Construct(null);
        }

        internal Package(Package package) : base(package.data)
        {
            _parent = package.Parent as Entity<Guid>;

            Construct(package);
        }

        /// <summary>
        /// Contructs the business layer object.
        /// </summary>
        /// <param name="package">Reference to the other package if it exists</param>
        private void Construct(Package package)
        {
            Snapshots = new PackageSnapshots(this, data.Snapshots);
            ActionStates = package?.ActionStates ?? new PackageStateRegistry(this);
        }
        #endregion

        #region Internaers
        /// <summary>
        /// Call this method to trigger the initialization of the vendors for this package.
        /// </summary>
        /// <param name="context">The context of the execution</param>
        internal void ExecuteSnapshots(ExecuteContext context)
        {
            Snapshots.ExecuteSnapshots(context);
        }

        /// <summary>
        /// Executes the logic for computing version information for a package.
        /// </summary>
        /// <param name="context">The context for this execution</param>
        /// <param name="snapshot">The snapshot to match the action with</param>
        /// <returns>The status of a distrubutable package</returns>
        private PackageStatus aad(ExecuteContext context, PackageSnapshot snapshot)
        {
            PackageStateStatus status = ActionStates.GetActionSetStatus(context, ActionSetType.Distribute, out Int32 currentVersion, false);

            // This package is always available, let's return that its distributed status as final.
            if (snapshot.Distributable == PackageSnapshotExecuteMode.None)
                return PackageStatus.Distributed;

            // Check if this package has been distributed.
            switch (status)
            {
                // The package's distribution isn't required.
                case PackageStateStatus.None:
                    return PackageStatus.NotInstalled;

                // Check if the package has been distributed.
                case PackageStateStatus.Executed:
                    {
                        // The version doesn't match, so we're requiring an update.
                        if (snapshot.Version != currentVersion)
                            return PackageStatus.UpdatePending;

                        // The version matches, so we're done, and are distributed.
                        return PackageStatus.Distributed;
                    }

                // The distribution has been paused, or is not completed yet.
                case PackageStateStatus.Continue:
                    {
                        // The version matches, so we're just releasing the resurse at this point. But we're not distributed yet.
                        if (snapshot.Version == currentVersion)
                            return PackageStatus.Distributing;

                        // If the version don't match, the distribution haven't ran yet, so this version only says that we need to update.
                        return PackageStatus.UpdateRequired;
                    }

                // The distribution have failed or was stopped.
                case PackageStateStatus.Failed:
                    {
                        // Version doesn't match, so this version is new, and we need to update.
                        if (snapshot.Version != currentVersion)
                            return PackageStatus.UpdateRequired;

                        // Version matches, so this version has already started the distribution process. So the package is either distributing or partial distributed.
                        return PackageStatus.Distributing;
                    }

                // This represents all other stats, we're not quite sure what to respond with.
                default:
                    return PackageStatus.Unavailable;
            }
        }

        /// <summary>
        /// Handles the logic of actions for instllable package's status computing.
        /// </summary>
        /// <param name="context">The context of the execution</param>
        /// <param name="snapshot">The package to compute the status of</param>
        /// <returns>The status of the installable package</returns>
        private PackageStatus aae(ExecuteContext context, PackageSnapshot snapshot)
        {
            PackageStateStatus status = ActionStates.GetActionSetStatus(context, ActionSetType.Install, out Int32 version, false);
            PackageStateStatus globalStatus = ActionStates.GetActionSetStatus(context, ActionSetType.Install, out Int32 globalVersion, true);

            // This package is set to always be available, send the response that's it's in installed state, i.e available, locally.
            if (snapshot.Installable == PackageSnapshotExecuteMode.None)
                return PackageStatus.Installed;

            // The package hasn't been installed yet, so we just tell the caller that the package hasn't been installed.
            if (status == PackageStateStatus.None)
                return PackageStatus.NotInstalled;

            // The package has been executed, so let's see if it's installed or what's noow.
            if (status == PackageStateStatus.Executed)
            {
                // This is for local installation, so if the versions mismatch, it means that the package has updated and needs to install the newest version.
                if (snapshot.Installable == PackageSnapshotExecuteMode.PerDevice)
                {
                    // Version mismatch, needs to update.
                    if (snapshot.Version != version)
                        return PackageStatus.UpdatePending;

                    // Versions matches, so we've installed.
                    return PackageStatus.Installed;
                }

                // This is for global installation
                switch (globalStatus)
                {
                    // There's no global installation, this means that we're not yet installed.
                    case PackageStateStatus.None:
                        return PackageStatus.NotInstalled;

                    // This means that the package has be installed, so lets'see if we're up to date with the server's snapshot.
                    case PackageStateStatus.Executed:
                        {
                            // Check if the local and global versions match, this means that we're installed.
                            if (version == globalVersion)
                            {
                                // Versions doesn't match, so even thou both parts is installed, one of them needs an update.
                                if (snapshot.Version != version)
                                    return PackageStatus.UpdateRequired;

                                // Versions match, so it all matches up.
                                return PackageStatus.Installed;
                            }

                            // Whatever we've installed doesn't match the global installation, and so is flagged as update required.
                            return PackageStatus.UpdateRequired;
                        }

                    // The package is currently being installed globally.
                    case PackageStateStatus.Continue:
                        {
                            // The version needs to match between both local and globa, so we're not yet able to say that we've installed or updated.
                            if (version == globalVersion)
                                return PackageStatus.Installing;

                            // This is a false positive at this point, but there's nothing else we can presume.
                            return PackageStatus.NotInstalled;
                        }

                    // The package failed to install globally.
                    case PackageStateStatus.Failed:
                        return PackageStatus.NotInstalled;
                }
            }

            // The package is currently being installed, so we just have to let the owner know that it's currently installing.
            if (status == PackageStateStatus.Continue)
            {
                if (snapshot.Version != version)
                    return PackageStatus.NotInstalled;

                return PackageStatus.Installing;
            }

            // The package's installation has failed.
            if (status == PackageStateStatus.Failed)
            {
                return PackageStatus.NotInstalled;
            }

            return PackageStatus.Unavailable;
        }
        #endregion

        #region Publics
        /// <summary>
        /// Gets the installation status for this package for the client.
        /// </summary>
        /// <param name="context">The context used to determine what platform to evaluate for</param>
        /// <param name="stage">The expected stage to compute for</param>
        /// <returns>The status of the installation it's self</returns>
        internal PackageStatus GetStatus(ExecuteContext context, ExecuteContextStage stage)
        {
            PackageSnapshot snapshot = Snapshots.FindSnapshotForStage(context, stage);
            if (snapshot == null) return PackageStatus.Unavailable;

            // Fetch the status of the distribution aspect.
            PackageStatus distributionStatus = aad(context, snapshot);
            switch (distributionStatus)
            {
                case PackageStatus.NotInstalled:
                case PackageStatus.UpdateRequired:
                case PackageStatus.Unavailable:
                    return distributionStatus;
            }

            PackageStatus installStatus = aae(context, snapshot);
            if (installStatus == PackageStatus.NotInstalled || installStatus == PackageStatus.Unavailable)
                return distributionStatus;

            if (distributionStatus == PackageStatus.Distributing)
            {
                if (installStatus == PackageStatus.UpdatePending)
                    return installStatus;

                return distributionStatus;
            }

            return installStatus;
        }

        /// <summary>
        /// Creates a list of snapshots from the package.
        /// </summary>
        /// <param name="context">The context for the snapshots</param>
        /// <param name="stage">The expected stage of the snapshots</param>
        /// <returns>A list or all the snapshosts when stages are inherited</returns>
        internal IEnumerable<PackageSnapshot> CollectSnapshots(ExecuteContext context, ExecuteContextStage stage)
        {
            Dictionary<Guid, PackageSnapshot> list = new Dictionary<Guid, PackageSnapshot>();
            Snapshots.CollectDependencies(ref list, context, stage);
            return list.Values;
        }

        /// <summary>
        /// Creates a list of all the content references in the package's snapshots for the expected context.
        /// </summary>
        /// <param name="context">The context of to evaluate agains</param>
        /// <param name="skipNonStateful">Flag if any non-stateful actions should be skipped or not</param>
        /// <returns>A list of content references</returns>
        internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, Boolean skipNonStateful)
        {
            return Snapshots.GetContentRefs(context, skipNonStateful);
        }
        #endregion

        #region Updates
        /// <summary>
        /// Computes a package delta for this package to the server.
        /// </summary>
        /// <returns>A package delta for the server to process</returns>
        internal PackageDelta ToDelta()
        {
            PackageDelta delta = new PackageDelta()
            {
                ID = data.ID,

                ETag = data.ETag
            };

            delta.Snapshots.AddRange(Snapshots.GetDeltaSnapshots());
            return delta;
        }

        /// <summary>
        /// Applies an update to the package data.
        /// This method only performs modification of local data and does not talk with any other services.
        /// </summary>
        /// <param name="update">The updated information to apply</param>
        internal void ApplyUpdate(PackageUpdate update)
        {
            Package4 data = update.Data;

            if ((update.Flags & PackageUpdateFlag.Updated) > 0 && data != null)
            {
                this.data.Name        = data.Name;
                this.data.Type        = data.Type;
                this.data.Offline     = data.Offline;
                this.data.Enabled     = data.Enabled;
                this.data.EntityType  = data.EntityType;
                this.data.ETag        = update.ETag;
            }

            if ((update.Flags & PackageUpdateFlag.Snapshots) > 0)
            {
                Snapshots.ApplyUpdate(update);
            }

            Commit();
        }
        #endregion

        #region Tasks
        /// <summary>
        /// Packages an action (DATA) to be processed by the client.
        /// </summary>
        /// <param name="context">The context of the operation</param>
        /// <param name="stage">The extected stage of the package's configuration</param>
        /// <param name="global">Flag if the snapshot is pointed to the global snapshot or not</param>
        /// <returns>The task created and ready to distribute to the client</returns>
        internal Task StartTask(ExecuteContext context, ExecuteContextStage stage, ActionSetType type, String variant, Boolean global = false)
        {
            // Check that the package is enabled.
            if (!Enabled)
                throw new AgentException("Package '" + Name + "' is marked as disabled.");

            if (!Offline)
            {
                Zone zone = Find<Zone>();
                if (zone.Offline)
                    throw new AgentException("Package '" + Name + "' is currently unavailable as it's marked as not offline enabled while the zone it's deployed to is offline.");
            }

            // Find the snapshot that'll be distributed.
            PackageSnapshot snapshot = Snapshots.FindSnapshotForStage(context, stage);
            if (snapshot == null)
                throw string.IsNullOrEmpty(variant) ? new AgentException($"Cannot find any snapshot on '{Name}' with expected stage '{stage}'.") : new AgentException($"Cannot find any snapshot on '{Name}' with expected stage '{stage}' AND variant '{variant}'.");

            // Create the package task.
            return snapshot.StartTask(context, type, variant, global, stage);
        }

        /// <summary>
        /// Packages an action to be executed by the client.
        /// </summary>
        /// <param name="context">The context of the operation</param>
        /// <param name="stage">The expected stage of the package's configuration</param>
        /// <param name="global">Flag if the snapshot is pointed to the global snapshot or not</param>
        /// <returns>The task created and ready to distribute to the client</returns>
        internal TaskHandlers.PackageDistribute CreateDistributeTask(ExecuteContext context, ExecuteContextStage stage, Boolean global = false)
        {
            return StartTask(context, stage, ActionSetType.Distribute, null, global) as TaskHandlers.PackageDistribute;
        }

        /// <summary>
        /// Packages an action to be executed by the client.
        /// </summary>
        /// <param name="context">The context of the operation</param>
        /// <param name="stage">The expected stage of the package's configuration</param>
        /// <param name="global">Flag if the snapshot is pointed to the global snapshot or not</param>
        /// <returns>The task created and ready to distribute to the client</returns>
        internal TaskHandlers.PackageInstall CreateInstallTask(ExecuteContext context, ExecuteContextStage stage, Boolean global = false)
        {
            return StartTask(context, stage, ActionSetType.Install, null, global) as TaskHandlers.PackageInstall;
        }

        /// <summary>
        /// Packages an action to be executed by the client.
        /// </summary>
        /// <param name="context">The context of the operation</param>
        /// <param name="stage">The expected stage of the package's configuration</param>
        /// <param name="global">Flag if the snapshot is pointed to the global snapshot or not</param>
        /// <returns>The task created and ready to distribute to the client</returns>
        internal TaskHandlers.PackageLaunch CreateLaunchTask(ExecuteContext context, ExecuteContextStage stage, String variant, Boolean global = false)
        {
            return StartTask(context, stage, ActionSetType.Launch, variant, global) as TaskHandlers.PackageLaunch;
        }

        /// <summary>
        /// Packages an action to be executed by the client.
        /// </summary>
        /// <param name="context">The context of the operation</param>
        /// <param name="stage">The expected stage of the package's configuration</param>
        /// <param name="global">Flag if the snapshot is pointed to the global snapshot or not</param>
        /// <returns>The task created and ready to distribute to the client</returns>
        internal TaskHandlers.PackageRepair CreateRepairTask(ExecuteContext context, ExecuteContextStage stage, String variant, Boolean global = false)
        {
            return StartTask(context, stage, ActionSetType.Repair, variant, global) as TaskHandlers.PackageRepair;
        }

        /// <summary>
        /// Packages an action to be executed by the client.
        /// </summary>
        /// <param name="context">The context of the operation</param>
        /// <param name="stage">The expected stage of the package's configuration</param>
        /// <param name="global">Flag if the snapshot is pointed to the global snapshot or not</param>
        /// <returns>The task created and ready to distribute to the client</returns>
        internal TaskHandlers.PackageUninstall CreateUninstallTask(ExecuteContext context, ExecuteContextStage stage, Boolean global = false)
        {
            return StartTask(context, stage, ActionSetType.Uninstall, null, global) as TaskHandlers.PackageUninstall;
        }
        #endregion

        internal IEnumerable<Task> GetExecuteTasks(EnvironmentContextToken context, Boolean includeHidden = false)
        {
            Zone zone = Find<Zone>();

            foreach (Task task in zone.Tasks.List(context, CacheBehavior.Default, CacheAccess.Default))
            {
                if (!includeHidden && task.IsDone)
                    continue;

                if (!(task is TaskHandlers.PackageExecute execute))
                    continue;

                Guid packageID = ID;
                if (!packageID.Equals(execute.PackageId))
                    continue;

                yield return task;
            }

            yield break;
        }

        /// <summary>
        /// Commits the data for this package.
        /// </summary>
        /// <param name="context">The context to commit with</param>
        /// <param name="state">The state of the data to commit for</param>
        public override void Commit(EnvironmentContextToken context, DataObjectState state)
        {
            switch (state)
            {
                case DataObjectState.New:
                    DAL.Packages.Add(data);
                    break;
                default:
                    DAL.Packages.Modify(data);
                    break;
            }
        }

        /// <summary>
        /// Deletes the data and removes it from the collection and the zone.
        /// </summary>
        /// <param name="context">The context to delete this with</param>
        public override void Delete(EnvironmentContextToken context)
        {
            DAL.Packages.Remove(data.Parent, ID);
        }
    }

    public sealed class Packages
    {
        private readonly Zone                     _zone;
        private readonly ReaderWriterLockSlim     _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly Dictionary<Guid, Package> _packages = new Dictionary<Guid, Package>(128);

        internal Packages(Zone zone)
        {
            _zone = zone;

            Initialize();
        }

        private void Initialize()
        {
            ExecuteContext ectx = new ExecuteContext(EnvironmentContextToken.Get(_zone));

            foreach (DAL.Package data in DAL.Packages.List(_zone.ID, CacheBehavior.Bypass, CacheAccess.ReadWrite))
            {
                _packages[data.ID] = new Package(_zone, data);
            }

            foreach (KeyValuePair<Guid, Package> kv in _packages)
            {
                kv.Value.ExecuteSnapshots(ectx);
            }
        }

        internal void DeleteAll(EnvironmentContextToken context)
        {
            _lock.EnterWriteLock();
            try
            {
                foreach (Package package in _packages.Values.ToList())
                {
                    package.Delete(context);
                    _packages.Remove(package.ID);
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        internal ICollection<PackageDelta> GetDeltas()
        {
            _lock.EnterReadLock();
            List<PackageDelta> deltas = new List<PackageDelta>(_packages.Count);

            try
            {
                foreach (KeyValuePair<Guid, Package> kv in _packages)
                {
                    deltas.Add(kv.Value.ToDelta());
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }

            return deltas;
        }

        internal ICollection<Package> ApplyUpdates(ICollection<PackageUpdate> updates)
        {
            List<Package> changes = new List<Package>(updates.Count);
            ExecuteContext ectx = new ExecuteContext(EnvironmentContextToken.Get(_zone));

            _lock.EnterWriteLock();
            try
            {
                using (JsonTransaction tx = Database.BeginTransaction(false))
                {
                    foreach (PackageUpdate update in updates)
                    {
                        if ((update.Flags & PackageUpdateFlag.Archive) > 0)
                        {
                            if (_packages.TryGetValue(update.ID, out Package package))
                            {
                                package.Delete();
                                _packages.Remove(update.ID);
                            }
                        }
                        else
                        {
                            if ((update.Flags & (PackageUpdateFlag.Updated | PackageUpdateFlag.Snapshots)) == 0) continue;

                            if (!_packages.TryGetValue(update.ID, out Package package))
                                _packages[update.ID] = package = new Package(_zone, new DAL.Package() { ID = update.ID, Parent = _zone.ID, });
                            else
                                _packages[package.ID] = package = new Package(package);

                            package.ApplyUpdate(update);
                            changes.Add(package);
                        }
                    }

                    tx.Commit();
                }

                foreach (KeyValuePair<Guid, Package> kv in _packages)
                {
                    kv.Value.ExecuteSnapshots(ectx);
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            return changes;
        }

        internal ICollection<Package> ApplyPackage3Updates(ICollection<Package3> packages)
        {
            Dictionary<Guid, PackageUpdate> list = new Dictionary<Guid, PackageUpdate>(64);

            foreach (Package3 package in packages)
            {
                if (!list.TryGetValue(package.ID, out PackageUpdate update))
                {
                    list[package.ID] = update = new PackageUpdate()
                    {
                        ID    = package.ID,

                        Flags = PackageUpdateFlag.Updated | PackageUpdateFlag.Snapshots,

                        Data  = new Package4(package),
                    };
                }

                update.Snapshots.Add(new PackageUpdate.Snapshot
                {
                    ID    = package.Snapshot.ID,
                    Flags = PackageSnapshotUpdateFlag.Updated,
                    Data  = new PackageSnapshot4(package),
                });
            }

            return ApplyUpdates(list.Values);
        }


        /// <summary>
        /// Gets a package with a specific ID as cached reference;
        /// </summary>
        /// <param name="id">The ID of the package to find</param>
        /// <returns>null if no package was found, otherwise the package its self</returns>
        public Package Get(Guid id)
        {
            _lock.EnterReadLock();
            try
            {
                return _packages.TryGetValue(id, out Package package) ? package : null;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Creates a list of packages where they're inherited for visibility to the caller.
        /// </summary>
        /// <returns>The packages accessable for the caller</returns>
        public IEnumerable<Package> List()
        {
            _lock.EnterReadLock();
            try
            {
                return _packages.Values.ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, Boolean skipNonStateful)
        {
            Dictionary<Guid, ContentRef> refs = new Dictionary<Guid, ContentRef>(64);

            foreach (Package package in List().ToArray())
            {
                foreach (ContentRef contentRef in package.GetContentRefs(context, skipNonStateful))
                {
                    refs[contentRef.ID] = contentRef;
                }
            }

            return refs.Values;
        }
    }
}
