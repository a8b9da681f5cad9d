/*
 * Runs a scheduled task that synchronizes a zone's packages with an external connector. Create
 * queues the task on the connector's zone and stores an Input record as its settings. Execute
 * reads that Input back inside a cache-bypassing scope, loads the zone and the enabled connector,
 * and chooses synchronize flags. It then hands off to SyncPull for pull connectors and to SyncPush
 * for the rest. SyncPull compares linked packages with the connector's resources and either
 * reports the differences or applies them, while SyncPush sends scoped packages to the connector.
 * Both report through Completed, and a shared Progress object forwards its percentage to Update
 * through _progress.
 */
using Galdezo.DAL;
using Galdezo.Server.Connector;
using System;
using Galdezo.Json;
using System.Linq;
using System.Text;
using Galdezo.Common;
using Galdezo.Logger;
using System.Collections.Generic;

namespace Galdezo.Server.BLL.TaskHandlers
{
    /// <summary>
    ///     This class is used syncrhonize with a <see cref="Connector"/>
    /// </summary>
    public class SyncConnector : Task
    {
        /// <summary>
        ///     This is the constructor. It's used by the generic DAL to construct an object
        ///     of this type.
        /// </summary>
        /// <param name="data"></param>
        public SyncConnector(Galdezo.Server.DAL.Task data) : base(data) { }

        /// <summary>
        ///     This method can be used to create a new SyncConnector
        /// </summary>
        /// <param name="context">The context in which the task should be created</param>
        /// <param name="connector">The connector to syncrhonize with</param>
        /// <returns>An instance of SyncConnector</returns>
        public static SyncConnector Create(EnvironmentContext context, Connector connector, ConnectorScheduleType type)
        {
            // The task name is the resource prefix followed by the connector name. Only the
            // connector ID and the schedule type are set here, so detailed stays false and stage
            // stays null in tasks created this way.
            return (connector.Parent as Zone).Tasks.Create<SyncConnector>(context, $"{Properties.Resources.SyncConnector}{connector.Name}", new Input()
            {
                connector = connector.ID,
                type = type,
            });
        }

        /// <summary>
        /// Builds one report row with a "resource" entry and a "package" entry; a null argument
        /// gives a null entry, which is why rows for New diffs carry no package. The version date
        /// is turned into local time and written with ToShortDateString, so its format follows the
        /// current culture.
        /// </summary>
        private static Dictionary<string, object> GetData(Galdezo.Server.Connector.Resource res, Package pkg)
        {
            var data = new Dictionary<string, object>();

            data["resource"] = res == null ? null : new Dictionary<string, object>()
            {
                ["id"] = res.ID,
                ["name"] = res.Name,
                ["version"] = res.Version == null ? null : new Dictionary<string, object>()
                {
                    ["id"] = res.Version.ID,
                    ["name"] = res.Version.Name,
                    ["created"] = res.Version.Created?.ToLocalTime().ToShortDateString(),
                }
            };

            data["package"] = pkg == null ? null : new Dictionary<string, object>()
            {
                ["id"] = pkg.ID,
                ["name"] = pkg.Name,
            };

            return data;
        }

        /// <summary>
        ///     This method is used to execute the task
        /// </summary>
        protected override void Execute()
        {
            // The total is 100, so each Increase(n) adds n percentage points; the handler then
            // passes the new percentage to Update.
            var progress = new Galdezo.Common.Progress(100);
            progress.ProgressChanged += _progress;

            // Bypassing the cache for reads makes every lookup below see stored data; the scope
            // stays open for the whole of SyncPull or SyncPush and is disposed when the using
            // block ends.
            using (new CacheScope(Cache.CacheBehavior.Bypass, Cache.CacheAccess.Read, Galdezo.DAL.QueryOptions.None))
            {
                // data.Settings holds the JSON that Create stored, so the field names here must
                // stay in step with Input.
                var input = JsonSerializer.FromString<Input>(data.Settings);
                
                // Get the zone where the connector exists
                progress.Increase(5);
                
                // A missing zone, a missing connector or a disabled connector each stops the task
                // with an InvalidOperationException before anything is read from or written to the
                // connector.
                var zone = Find<Zone>() ?? throw new InvalidOperationException(Properties.Resources.TaskErrorZoneNotFound);
                var connector = zone.Connectors.Get(input.connector) ?? throw new InvalidOperationException(Properties.Resources.TaskErrorConnectorNotFound);
                if(!connector.Enabled)throw new InvalidOperationException(Properties.Resources.TaskConnectorDisabled);
                
                // Synchronize the connector
                var flags = SynchronizeFlags.Updated;
                // By default only updated resources are requested; connectors whose Method is
                // Synchronize also ask for new, removed and unchanged ones, which are the only
                // diff kinds the default branch of SyncPull acts on.
                if (connector.Method == ConnectorMethod.Synchronize) flags |= SynchronizeFlags.New | SynchronizeFlags.Updated | SynchronizeFlags.Removed | SynchronizeFlags.Unchanged;

                // Determine the direction of the connector
                if (connector is ConnectorPull pull)
                    SyncPull(zone, pull, input, flags, progress);
                else
                    SyncPush(zone, connector as ConnectorPush, input, flags, progress);
            }
        }
        /// <summary>
        /// Sync Pull connectors
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="connector"></param>
        /// <param name="input"></param>
        /// <param name="flags"></param>
        /// <param name="progress"></param>
        protected void SyncPull(Zone zone, ConnectorPull connector, Input input, SynchronizeFlags flags, Galdezo.Common.Progress progress)
        {
            // One cache behavior is reused for every lookup in this method so that all reads
            // bypass the cache.
            var cb = Cache.CacheBehavior.Bypass;

            // Find all the tags we're using from the connector                
            var packages = new List<PackageSync>();
            // Holds each package ID at most once, even when several attributes link the same
            // package.
            var packageIDs = new List<Guid>();
            // An attribute counts only when its settings hold both "id" and "connector"; its
            // ParentID names the local package, and the "id" value is the external resource ID
            // passed to the connector.
            foreach (var attribute in EntityAttributes.Linked(connector, cb, Cache.CacheAccess.Read))
            {
                if (attribute.Settings == null) continue;
                if (!attribute.Settings.ContainsKey("id") || !attribute.Settings.ContainsKey("connector"))
                    continue;

                // Load the package
                var package = zone.Packages.Get(attribute.ParentID, cb);
                // A link whose package no longer exists is skipped without error.
                if (package == null) continue;

                // Find the existing version
                PackageSyncVersion version = null;

                // Every qualifying snapshot overwrites version, so the last match in list order
                // wins. A Development snapshot is accepted only as a fallback while no version has
                // been found yet. For example, [Development, matching stage] ends on the stage
                // snapshot, while [matching stage, Development] keeps the stage snapshot because
                // version is already set.
                var versions = package.Snapshots.List(cb);
                foreach (var snapshot in versions)
                {
                    // Skip cancelled and archived snapshots
                    if (snapshot.Type == PackageSnapshotType.Cancelled) continue;
                    if (snapshot.Type == PackageSnapshotType.Archived) continue;
                    
                    // Skip snapshots outside the connector's stage, unless no version was found yet and it's a development snapshot
                    if (connector.Direction == ConnectorDirection.Pull && (int)connector.Snapshots.Staging.Destination != (int)snapshot.Type && (version != null || snapshot.Type != PackageSnapshotType.Development)) continue;
                    // The stage enums and PackageSnapshotType are compared as integers, so their
                    // numeric values must line up. Pull connectors match the staging destination
                    // and push connectors match the staging source.
                    if (connector.Direction == ConnectorDirection.Push && (int)connector.Snapshots.Staging.Source != (int)snapshot.Type && (version != null || snapshot.Type != PackageSnapshotType.Development)) continue;
                    
                    // A snapshot needs a PackageInstance attribute with a non-null "version";
                    // otherwise it is ignored and the previous choice stands.
                    var version_attribute = snapshot.Attributes.Get(AttributeCategory.PackageInstance, cb);
                    if (version_attribute == null) continue;
                    if (version_attribute.Settings == null) continue;
                    if (!version_attribute.Settings.TryGetValue("version", out var tag)) continue;
                    if (tag == null) continue;
                    // A missing connector version ID becomes an empty string, and a missing
                    // creation date falls back to the snapshot's own CreatedAt.
                    if (!version_attribute.Settings.TryGetValue("connector", out var ext_id) || ext_id == null) ext_id = "";
                    if (!version_attribute.Settings.TryGetValue("created", out var ext_creationDate) || ext_creationDate == null)
                        ext_creationDate = snapshot.CreatedAt.ToString();
                    // DateTime.Parse uses the current culture and throws on text it cannot read,
                    // which ends the whole task rather than skipping this package.
                    version = new PackageSyncVersion(tag.ToString(), ext_id.ToString(), DateTime.Parse(ext_creationDate.ToString()));
                }

                // Add package id to the sync task
                packages.Add(new PackageSync(package.ID, attribute.Settings["id"].ToString(), version));
                // List.Contains is linear, which keeps the list free of duplicates at the cost of
                // a scan per attribute.
                if (!packageIDs.Contains(package.ID)) 
                    packageIDs.Add(package.ID);
            }

            // Figure out what we need to synchronize
            progress.Increase(5);
            // One connector context is shared by GetUpdates and by every package context created
            // below.
            var context = new ConnectorContext(connector);

            // ToList fetches the diffs once, because ApplyUpdates walks them twice and GetUpdates
            // is not called again.
            var diffs = connector
                .GetUpdates(context, packages, flags)
                .ToList();

            // Collects the human-readable message that Completed returns under "message".
            var sb = new StringBuilder(1024);

            // Perform the synchronization
            progress.Increase(5);
            // CheckForUpdates sorts rows into entitlements, uploads and assignments by diff type;
            // ApplyUpdates puts only successful rows in entitlements and failed ones in errors.
            var entitlements = new List<Dictionary<string, object>>();
            var uploads = new List<Dictionary<string, object>>(); // External resources
            var assignments = new List<Dictionary<string, object>>(); // External Assignments
            var errors = new List<Dictionary<string, object>>();
            // CheckForUpdates only reports: no package is created, changed or deleted in this
            // branch.
            if (input.type == ConnectorScheduleType.CheckForUpdates)
            {
                foreach (var diff in diffs)
                {
                    // New resources have no local package yet, so their package stays null; the
                    // other kinds are read fresh.
                    var pkg = diff.Type != ResourceSyncType.New ? zone.Packages.Get(diff.PackageID, Cache.CacheBehavior.Fresh, Cache.CacheAccess.Read) : null;
                    var res = diff.Resource;

                    if (diff.Type == ResourceSyncType.Updated)
                    {
                        entitlements.Add(GetData(res, pkg));
                        // The version text is added to the format only when the version name is
                        // not blank; otherwise the second argument is ignored.
                        sb.AppendFormat("resource enriched: {0}" + (!string.IsNullOrWhiteSpace(res.Version.Name) ? " version: {1}" : "") + "\r\n", pkg.Name, res.Version.Name);
                    }
                    else if (diff.Type == ResourceSyncType.New)
                    {
                        uploads.Add(GetData(res, pkg));
                        sb.AppendFormat("new package: {0}", res.Name);
                    }
                    else if (diff.Type == ResourceSyncType.Removed)
                    {
                        assignments.Add(GetData(res, pkg));
                        sb.AppendFormat("package enriched: {0}", pkg.Name);
                    }
                }

                // Fallback message used when no diff added any text.
                if (sb.Length == 0) 
                    sb.Append("no metadata found");
            }
            else if (input.type == ConnectorScheduleType.ApplyUpdates)
            {
                // The scheduled task, and with it the e-mail recipients, is used only when the
                // input asks for a detailed run.
                var task = input.detailed ? ScheduledTask : null;
                
                // First create and link all packages that need
                // to be created to the connector.
                var p_progress = progress.Span(10);
                // The first pass shares 10 percentage points evenly across all diffs, including
                // those it skips.
                p_progress.Total = diffs.Count;
                
                foreach (var diff in diffs)
                {
                    p_progress.Increment();
                    // Only New diffs need a package to be created before syncing.
                    if (diff.Type != ResourceSyncType.New) continue;
                    try
                    {
                        // Creates an empty package named with the connector's unique name and
                        // typed "connector"; the New case below looks it up by that name and fills
                        // it. Errors are ignored, so a name that already exists does not stop the
                        // loop.
                        zone.Packages.Add(new Package()
                        {
                            Name = connector.GetResourceUniqueName(diff.Resource.Name),
                            Type = "connector",
                        });
                    }
                    catch {/* IGNORE ERRORS */}
                }

                // Next update entitlement metadata
                p_progress = progress.Span(75);
                // The second pass gets 75 points, with one sub-span per diff; together with
                // 5+5+5+10 earlier, a pull run reaches 100.
                p_progress.Total = diffs.Count;

                // Next perform the syncrhonization on all resources
                foreach (var diff in diffs)
                {
                    // Packages are read for writing because the Updated, Unchanged and Removed
                    // cases can change or delete them.
                    var pkg = diff.Type != ResourceSyncType.New ? 
                        zone.Packages.Get(diff.PackageID, Cache.CacheBehavior.Bypass, Cache.CacheAccess.ReadWrite) : 
                        null;

                    var res = diff.Resource;
                    // The destination stage comes from the input when one is given, and otherwise
                    // from the connector's staging destination.
                    var ctx = new ConnectorPackageContext(context, p_progress.Span())
                    {
                        Package = pkg,
                        Connector = res,
                        DestinationStage = input.stage ?? connector.Snapshots.Staging.Destination,
                    };

                    // Each package context is loaded with the connector's sync profile before
                    // GetPackage runs.
                    ctx.InitializeSyncProfile(connector.SyncProfile.List(cb, Cache.CacheAccess.Read));

                    // The row is built before any action, so for New diffs it holds no package
                    // even after one is created.
                    var row = GetData(res, pkg);
                    
                    // Updated diffs are applied for every connector method; the other kinds run
                    // only when the connector's Method is Synchronize.
                    switch (diff.Type)
                    {
                        case ResourceSyncType.Updated:
                            try
                            {
                                if (task != null)
                                {
                                    // Recipients are copied only when e-mail notifications are
                                    // enabled and list at least one address.
                                    var email = task.Notifications?.Email;
                                    if (email != null && email.Enabled && email.Recipients != null && email.Recipients.Length > 0)
                                        ctx.Recipients = email.Recipients;
                                }
                                LogManager.Write(LogLevel.Info, "uploading resource: {0} version: {1} ({2})", connector.ID, res.Name, res.ID);
                                // Null settings with the Update stage refresh an existing package;
                                // the package GetPackage returns replaces pkg, so the message
                                // shows its name.
                                ctx.Settings = null;
                                ctx.StorePackageStage = StorePackageStage.Update;
                                ctx.Package = pkg = connector.GetPackage(ctx);
                                
                                LogManager.Write(LogLevel.Info, "uploaded resource: {0} version: {1} ({2})", connector.ID, res.Name, res.ID);
                                sb.AppendFormat("Updated metadata for {0}\r\n", pkg.Name);
                                entitlements.Add(row);
                            }
                            catch (Exception e)
                            {
                                // Failures are logged in full, and only the exception message goes
                                // into the report row and the text.
                                LogManager.Write(LogLevel.Error, "failed to update external resource: {0}, version: {1} ({2}){3}", connector.ID, pkg.Name, diff.PackageID, e.ToString());
                                sb.AppendFormat("Failed to update metadata for {0}: {1}\r\n", res.Name, e.Message);
                                row["reason"] = e.Message;
                                errors.Add(row);
                            }
                            break;

                        default:
                            // If we are managing the external service
                            if (connector.Method == ConnectorMethod.Synchronize)
                            {
                                // Rows in this branch record the diff type as "action", and their
                                // "reason" starts as null.
                                row["action"] = diff.Type;
                                row["reason"] = null;
                                switch (diff.Type)
                                {
                                    // An unchanged resource with a local package is run through
                                    // the Clean stage; no report row is added for it.
                                    case ResourceSyncType.Unchanged:
                                        if (pkg != null)
                                        {
                                            ctx.Settings = null;
                                            ctx.StorePackageStage = StorePackageStage.Clean;
                                            ctx.Package = pkg = connector.GetPackage(ctx);
                                        }
                                        break;

                                    // Deletes the local package for a resource the connector
                                    // reports as removed; with no local package nothing happens.
                                    case ResourceSyncType.Removed:
                                        if (pkg != null)
                                        {
                                            try
                                            {
                                                LogManager.Write(LogLevel.Info, "deleting resource: {0}, version: {1} ({2})", connector.ID, pkg.Name, diff.PackageID);
                                                pkg.Delete();
                                                LogManager.Write(LogLevel.Info, "deleted resource: {0}, version: {1} ({2})", connector.ID, pkg.Name, diff.PackageID);
                                                sb.AppendFormat("Deleted {0}\r\n", pkg.Name);
                                                entitlements.Add(row);
                                            }
                                            catch (Exception e)
                                            {
                                                LogManager.Write(LogLevel.Error, "failed to delete external resource: {0}, version: {1} ({2}){3}", connector.ID, pkg.Name, diff.PackageID, e.ToString());
                                                sb.AppendFormat("Failed to delete {0}: {1}\r\n", pkg.Name, e.Message);
                                                row["reason"] = e.Message;
                                                errors.Add(row);
                                            }
                                        }
                                        break;

                                    case ResourceSyncType.New:
                                        try
                                        {
                                            LogManager.Write(LogLevel.Info, "creating resource: {0}, {1} ({2})", connector.ID, res.Name, res.ID);
                                            // Finds the package created in the first pass, or any
                                            // existing package with the same unique name.
                                            pkg = zone.Packages.Get(connector.GetResourceUniqueName(res.Name), cb, Cache.CacheAccess.ReadWrite);
                                            ctx.Settings = new Galdezo.Server.Connector.Setting[0];
                                            // A found package of type "connector" is filled in
                                            // through the Update stage; otherwise, including a
                                            // same-named package of another type, the Create stage
                                            // runs with no package.
                                            ctx.StorePackageStage = pkg?.Type?.Equals("connector") == true ? StorePackageStage.Update : StorePackageStage.Create;
                                            ctx.Package = (ctx.StorePackageStage == StorePackageStage.Update) ? pkg : null;
                                            try
                                            {
                                                ctx.Package = pkg = connector.GetPackage(ctx);
                                            }
                                            catch
                                            {
                                                // If the Update stage fails, the package it was
                                                // filling is deleted before rethrowing, so the outer
                                                // catch records the error and no half-filled package
                                                // is left behind.
                                                if (ctx.StorePackageStage != StorePackageStage.Create && ctx.Package != null)
                                                {
                                                    ctx.Package.Delete();
                                                }
                                                throw;
                                            }
                                            LogManager.Write(LogLevel.Info, "created resource: {0}, {1} ({2})", connector.ID, res.Name, res.ID);
                                            sb.AppendFormat("Created package: {0}\r\n", pkg.Name);
                                            entitlements.Add(row);
                                        }
                                        catch (Exception e)
                                        {
                                            LogManager.Write(LogLevel.Error, "failed to create external resource: {0}, {1} ({2}){3}", connector.ID, res.Name, res.ID, e.ToString());
                                            sb.AppendFormat("Failed to create resource: {0}: {1}\r\n", res.Name, e.Message);
                                            row["reason"] = e.Message;
                                            errors.Add(row);
                                        }
                                        break;
                                }
                            }
                            break;
                    }
                }
            }
            // Completed gets null when no list holds a row, so runs where only unchanged resources
            // were cleaned produce no result.
            Completed(entitlements.Count > 0 || uploads.Count > 0 || assignments.Count > 0 || errors.Count > 0
                ? new Dictionary<string, object>()
                {
                    ["entitlements"] = entitlements,
                    ["uploads"] = uploads,
                    ["assignments"] = assignments,
                    ["errors"] = errors,
                    ["action"] = input.type.ToString(),
                    ["message"] = sb.ToString(),
                }
                : null);
        }

        /// <summary>
        /// Sync Push connectors
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="connector"></param>
        /// <param name="input"></param>
        /// <param name="flags"></param>
        /// <param name="progress"></param>
        protected void SyncPush(Zone zone, ConnectorPush connector, Input input, SynchronizeFlags flags, Galdezo.Common.Progress progress)
        {
            // After the set of packages is collected for the purposes of syncing.
            var packages = connector.ScopedPackages.List().ToList();

            progress.Increase(5);

            var sb = new StringBuilder();
            var context = new ConnectorContext(connector);
            var records = new List<SyncReport>();

            // Perform the synchronization of scoped packages
            var p_progress = progress.Span(85);
            p_progress.Total = packages.Count;

            foreach (var pkg in packages)
            {
                // A synchronizeUpdates run pushes only packages whose state is New or Changed;
                // every other schedule type pushes all scoped packages.
                if (input.type != ConnectorScheduleType.synchronizeUpdates || pkg.State == ConnectorPush.PackageScopeState.New || pkg.State == ConnectorPush.PackageScopeState.Changed)
                {
                    // A null result means nothing is reported for this package and the progress
                    // step is not taken.
                    var result = connector.Update(context, pkg.Package, pkg.Snapshot);
                    if (result != null)
                    {
                        records.Add(result);
                        // A severity heading is written first, then one line per detail entry.
                        switch (result.Severity)
                        {
                            case SyncSeverity.Error: sb.AppendFormat("Caught error while syncrhonizing package {0}:\r\n", pkg.Package.Name); break;
                            case SyncSeverity.Warning: sb.AppendFormat("Caught warning while syncrhonizing package {0}:\r\n", pkg.Package.Name); break;
                            case SyncSeverity.Info: sb.AppendFormat("Syncrhonized package {0}:\r\n", pkg.Package.Name); break;
                        }
                        foreach (var row in result.Details)
                        {
                            // When a detail entry carries extra details, they follow a "Details:"
                            // heading after its message.
                            if (string.IsNullOrEmpty(row.Details)) sb.AppendFormat("{0}: {1}\r\n", row.Severity, row.Message.TrimEnd());
                            else sb.AppendFormat("{0}: {1}\r\n\r\nDetails:\r\n\r\n{2}", row.Severity, row.Message.TrimEnd(), row.Details.TrimEnd());
                        }
                        sb.Append("\r\n");
                        p_progress.Increment();
                    }
                }
            }
            // Adds the closing points once all packages have been handled.
            progress.Increase(2);

            // Return the final report
            Completed(records.Count > 0 ?
                new Dictionary<string, object>()
                {
                    ["message"] = sb.ToString(),
                } : null);
        }

        /// <summary>
        /// Listens to the Progress object; the percentage is truncated to an int before it is
        /// passed to Update.
        /// </summary>
        private void _progress(object sender, EventArgs e)
        {
            Update((int)(sender as Progress).Percentage);
        }

        /// <summary>
        /// The input passed to the synchronization process
        /// </summary>
        [JsonObject]
        protected class Input
        {
            /// <summary>
            /// The connector Id
            /// </summary>
            [JsonProperty(Required = true)]
            internal Guid connector;

            /// <summary>
            /// The type of synchronization
            /// </summary>
            [JsonProperty]
            internal ConnectorScheduleType type;
            
            /// <summary>
            /// When true, ApplyUpdates takes e-mail recipients from the scheduled task's
            /// notification settings.
            /// </summary>
            [JsonProperty]
            public bool detailed;
            
            /// <summary>
            /// When set, overrides the connector's staging destination for every package context in
            /// ApplyUpdates.
            /// </summary>
            [JsonProperty]
            internal PackageEntitlementStage? stage;
        }
    }
}
