/*
 * Manages system update records for a parent entity. It reads and lists them from the data layer
 * through caches, checks authorization on each operation, and picks the newest applicable update
 * by state, version, branch and minimum. REST operations start the "SynchronizeUpdates" scheduled
 * task, read its settings and list the fixed channels. GetSummary combines server versions,
 * ServerManagement tasks and three GetLatest results into a status for each server and one overall
 * status. Process turns JSON feed items tagged "System" into data-layer update records, marks
 * older releases in each branch as superseded, and synchronizes the batch under the system
 * database id.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Json.Feed;
using Galdezo.Rest;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;
using Galdezo.Tmb;
using Galdezo.Acme;
using Galdezo.Logger;

using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
    public class SystemUpdates : EntitySet<Guid, SystemUpdate>
    {
        /// <summary>
        /// The first id passed to the constructor; it is used for reads, parent checks in Get, and
        /// the authorization target in Synchronize.
        /// </summary>
        private readonly Guid _ParentId;
        /// <summary>
        /// Every id passed at construction, including the first, handed to the data layer when
        /// listing.
        /// </summary>
        private readonly HashSet<Guid> _ParentIds;

        /// <summary>
        /// Instances are keyed only on ids[0], so the remaining ids play no part in the key; an
        /// empty array throws on the index.
        /// </summary>
        internal static SystemUpdates GetInstance(Guid[] ids)
        {
            return Singleton<Guid, SystemUpdates>.Instance(
                ids[0],
                k => new SystemUpdates(ids)
            );
        }

        /// <summary>
        /// Resolved on each access with the current environment's elevated context, so Synchronize
        /// checks permission against the live parent entity.
        /// </summary>
        protected override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, _ParentId);

        private readonly EntityCache<Guid, DAL.SystemUpdate, SystemUpdate> _LocalCache = new EntityCache<Guid, DAL.SystemUpdate, SystemUpdate>(14400, 64);

        /// <summary>
        /// Shared by all instances and used only by GetGlobal, which reads under the system
        /// database id instead of a parent.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.SystemUpdate, SystemUpdate> _Cache = new EntityCache<Guid, DAL.SystemUpdate, SystemUpdate>(14400, 64);

        /// <summary>
        /// Returned as-is by GetChannels; "stable" is also the fallback channel in GetSummary when
        /// the sync task has no string "channel" setting.
        /// </summary>
        private static readonly SystemUpdateChannel[] _Channels = new[]
        {
              new SystemUpdateChannel("stable")
            , new SystemUpdateChannel("next")
        };

        private SystemUpdates(Guid[] ids)
        {
            _ParentId = ids[0];
            _ParentIds = new HashSet<Guid>(ids);
        }

        /// <summary>
        /// Looks an update up under the system database id without checking its parent; it returns
        /// null when none is found and throws instead of returning null when the caller lacks
        /// "GetSystemUpdate".
        /// </summary>
        internal static SystemUpdate GetGlobal(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var systemUpdate = _Cache.Get(DAL.SystemUpdates.Get(Database.System.ID, id, behavior, access));
            if (systemUpdate == null)
                return null;

            if (!systemUpdate.Authorized(context, "GetSystemUpdate"))
                throw new RestAccessDeniedException();

            return systemUpdate;
        }

        /// <summary>
        /// An update that exists but belongs to another parent is reported as absent (null), while
        /// a visible one the caller may not read throws.
        /// </summary>
        public override SystemUpdate Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var systemUpdate = _LocalCache.Get(DAL.SystemUpdates.Get(_ParentId, id, behavior, access));
            if (systemUpdate == null || systemUpdate.ParentId != _ParentId)
                return null;

            if (!systemUpdate.Authorized(context, "GetSystemUpdate"))
                throw new RestAccessDeniedException();

            return systemUpdate;
        }

        /// <summary>
        /// Because this is an iterator, the data-layer call and the "ListSystemUpdates" filtering
        /// run only when the result is enumerated.
        /// </summary>
        public override IEnumerable<SystemUpdate> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            foreach (var systemUpdate in Authorized(context, "ListSystemUpdates", _LocalCache.List(DAL.SystemUpdates.List(_ParentId, _ParentIds, behavior, access))))
            {
                yield return systemUpdate;
            }
        }
        
        [RestOperation(Type = RestOperationKind.Action)]
        public Task Synchronize(RestRequestContext request)
        {
            // Permission is checked on the parent for the SystemUpdate type before the task is
            // looked up, so unauthorized callers never learn whether the task exists.
            if (!(request.Session as EnvironmentContext).Authorized(Parent, typeof(SystemUpdate), "Synchronize"))
                throw new RestAccessDeniedException();
                        
            // The task is found with the system context and a fresh read; if no task is found or
            // Start yields null, the request is rejected as unsupported.
            var task = Database.System.ScheduledTasks
                .Find(
                    EnvironmentContext.System, 
                    "SynchronizeUpdates", 
                    CacheBehavior.Fresh)
                ?.Start(request);

            if (task == null)
                throw new RestMethodNotSupportedException("System update task is not enabled.");

            return task;
        }

        /// <summary>
        /// Considers only items of the given type whose State is 0 and keeps the highest Version;
        /// on equal versions the first one listed stays, and it returns null when nothing
        /// qualifies.
        /// </summary>
        public SystemUpdate GetLatest(EnvironmentContext context, SystemUpdateType type, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            SystemUpdate latest = null;
            foreach(var item in List(context, behavior, access))
            {
                if (item.State != 0 || item.Type != type)
                    continue;
                
                if (latest == null || item.Version > latest.Version)
                    latest = item;
            }

            return latest;
        }
        
        /// <summary>
        /// Like the simpler overload, but it also requires a case-insensitive branch match when
        /// branch is not null. It skips updates whose Minimum is above lowest and keeps only
        /// versions strictly above lowest. With lowest 5.2.3, an item 5.2.3 is skipped, while 5.2.5
        /// with Minimum "5.1" is kept.
        /// </summary>
        public SystemUpdate GetLatest(EnvironmentContext context, SystemUpdateType type, Version lowest, string branch = null, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            SystemUpdate latest = null;
            foreach (var item in List(context, behavior, access))
            {
                if (item.State != 0 || item.Type != type)
                    continue;

                if (branch != null && !branch.Equals(item.Branch, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!string.IsNullOrWhiteSpace(item.Minimum) && lowest.CompareToPartial(item.Minimum) < 0)
                    continue;

                if (lowest >= item.Version)
                    continue;

                if (latest == null || item.Version > latest.Version)
                    latest = item;
            }

            return latest;
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public Dictionary<string, object> GetSettings(RestRequestContext request)
        {
            // The settings are read with the elevated context, so the caller does not need rights
            // on the scheduled task itself; a missing task or null settings gives an empty
            // dictionary.
            var context = request.Session as EnvironmentContext;        

            var syncTask = Database.System.ScheduledTasks
                .Find(
                    context.Elevated, 
                    "SynchronizeUpdates", 
                    CacheBehavior.Fresh);

            var settings = syncTask?.Settings;
            if (settings == null)
                settings = new Dictionary<string, object>();
            
            return settings;
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<SystemUpdateChannel> GetChannels()
        {
            // Yielding each element hands callers the channels without exposing the static array
            // itself.
            foreach (var channel in _Channels)
                yield return channel;
        }
        
        [RestOperation(Type = RestOperationKind.Function)]
        public SystemUpdateSummary GetSummary(RestRequestContext request)
        {
            // The sync task found here (elevated) supplies the channel and RefreshedAt, while the
            // ScheduledTask shown in the summary is looked up again with the caller's own context.
            var context = request.Session as EnvironmentContext;
            var zone = context.Zone;
            var task = Database.System.ScheduledTasks.Find(context.Elevated, "SynchronizeUpdates", CacheBehavior.Fresh);

            // Without a zone, server versions come from all system servers, but the task and
            // server loops below read zone directly.
            var servers = zone?.Servers ?? Database.System.Servers;

            var baseline = servers.GetLowestVersion(context, CacheBehavior.Fresh);
            var currentVersion = servers.GetHighestVersion(context, CacheBehavior.Fresh);

            // With current version 5.2.3 the branch is "5.2". If 5.2.5 and 5.3.0 (branch "5.3")
            // exist, latest is 5.3.0, latestInBranch is 5.2.5 and latestGeneral is the newest
            // overall; LatestFeature is then 5.3.0 and is left null when the two match.
            var branch = currentVersion.Major + "." + currentVersion.Minor;
            var latest = GetLatest(context, SystemUpdateType.Server, currentVersion, null, CacheBehavior.Fresh, CacheAccess.ReadWrite);
            var latestInBranch = GetLatest(context, SystemUpdateType.Server, currentVersion, branch, CacheBehavior.Fresh, CacheAccess.ReadWrite);
            var latestGeneral = GetLatest(context, SystemUpdateType.Server, CacheBehavior.Fresh, CacheAccess.ReadWrite);

            var channel = task?.Settings != null && task.Settings.TryGetValue("channel", out var channelObj) && channelObj is string channelStr ? channelStr : "stable";

            // Status starts at Unknown and only rises as servers are evaluated below.
            var summary = new SystemUpdateSummary
            {
                Baseline = baseline,
                Current = currentVersion,
                Channel = channel,
                ScheduledTask = Database.System.ScheduledTasks.Find(context, "SynchronizeUpdates", CacheBehavior.Fresh),
                LatestFeature = latest != latestInBranch ? latest : null,
                LatestQuality = latestInBranch,
                Latest = latestGeneral,
                RefreshedAt = task?.LastRun,
                Status = SystemUpdateServerStatus.Unknown
            };

            // Maps each server id to the newest ServerManagement task that concerns it.
            var serverTasks = new Dictionary<Guid, ServerTask>(4);
            foreach (var taskThing in zone.Tasks.List(context, "ServerManagement", CacheBehavior.Fresh, CacheAccess.ReadWrite))
            {
                Guid serverId;

                // A task's server comes from a "serverId" setting that parses as a Guid, falling
                // back to StartedByID; a task with neither is ignored.
                if (taskThing.Settings == null || 
                    !taskThing.Settings.TryGetValue("serverId", out var serverIdObj) ||
                    serverIdObj == null ||
                    !Guid.TryParse(serverIdObj.ToString(), out serverId))
                {
                    if (taskThing.StartedByID == null)
                        continue;

                    serverId = taskThing.StartedByID.Value;
                }
                
                // Only a strictly newer CreatedAt replaces an entry, so among tasks created at the
                // same time the first one enumerated wins.
                if (!serverTasks.TryGetValue(serverId, out var existing) || taskThing.CreatedAt > existing.CreatedAt)
                    serverTasks[serverId] = new ServerTask(taskThing);

                // A running task, or one with state 0, also covers every server in its "serverIds"
                // list. Each such server gets a Queued placeholder with no progress or result,
                // unless its entry is at least as new.
                if (taskThing.State == TaskState.InProgress || taskThing.State == 0)
                {
                    if (taskThing.Settings != null && taskThing.Settings.TryGetValue("serverIds", out var serverIds))
                    {
                        if (serverIds is global::System.Collections.IEnumerable list)
                        {
                            foreach (var listItem in list)
                            {
                                if (Guid.TryParse(listItem.ToString(), out var listItemGuid))
                                {
                                    if (!serverTasks.TryGetValue(listItemGuid, out var listExisting) || taskThing.CreatedAt > listExisting.CreatedAt)
                                        serverTasks[listItemGuid] = new ServerTask(taskThing.ID, TaskState.Queued, taskThing.CreatedAt);
                                }
                            }
                        }
                    }
                }
            }

            // If there is no newer update in the current branch, the bar is the lowest server
            // version, so every server without an open task counts as Current. With latestInBranch
            // 5.2.5, servers at 5.2.1 and 5.2.3 are OutDated.
            var requiredVersion = latestInBranch?.Version ?? baseline;
            foreach (var server in zone.Servers.List(context, CacheBehavior.Fresh))
            {
                var item = new SystemUpdateServer
                {
                    ID = server.ID,
                    Maintenance = server.Maintenance,
                    LocalServer = server.ID.Equals(Database.ServerID),
                    Type = server.Type,
                    Name = server.Name,
                    Version = server.Version,
                    Status = SystemUpdateServerStatus.Unknown
                };
                
                // A server whose latest task has not succeeded takes its status from that task,
                // and successful or task-less servers are judged by version.
                if (serverTasks.TryGetValue(server.ID, out var serverTask) && serverTask.State != TaskState.Success)
                {
                    // Progress and Result are copied only for running or failed tasks; Queued
                    // placeholders carry none.
                    if (serverTask.State == TaskState.InProgress || serverTask.State == TaskState.Failed)
                    {
                        item.Progress = serverTask.Progress;
                        item.Result = serverTask.Result;
                    }

                    // Any other state, including state 0, leaves the server Unknown.
                    switch (serverTask.State)
                    {
                        case TaskState.Failed:
                            item.Status = SystemUpdateServerStatus.Failed;
                            break;
                        case TaskState.Queued:
                            item.Status = SystemUpdateServerStatus.Pending;
                            break;
                        case TaskState.InProgress:
                            item.Status = SystemUpdateServerStatus.InProgress;
                            break;
                        default:
                            break;
                    }

                    // A failed task is not reported as a failure when the server already runs the
                    // newest known update.
                    if (latestGeneral != null && serverTask.State == TaskState.Failed && server.Version >= latestGeneral.Version)
                    {
                        item.Status = SystemUpdateServerStatus.Current;
                    }
                }
                else if (server.Version >= requiredVersion)
                {
                    item.Status = SystemUpdateServerStatus.Current;
                }
                else
                {
                    item.Status = SystemUpdateServerStatus.OutDated;
                }

                // This relies on the numeric order of SystemUpdateServerStatus, so the highest
                // value among all servers becomes the overall status.
                if (item.Status > summary.Status)
                    summary.Status = item.Status;

                summary.Servers.Add(item);
            }
            
            // Check if the reported update status seems real
            if (summary.Status == SystemUpdateServerStatus.Current && (summary.RefreshedAt == null || summary.RefreshedAt < DateTime.UtcNow.AddDays(-14)))
                summary.Status = SystemUpdateServerStatus.Unknown;

            return summary;
        }

        /// <summary>
        /// A snapshot of the task state shown for one server, built either from a real task or as a
        /// queued placeholder for a server listed in another task's "serverIds".
        /// </summary>
        private class ServerTask
        {
            public Guid ID { get; }
            public TaskState State { get; }
            public int Progress { get; }
            public Dictionary<string, object> Result { get; }
            public DateTime CreatedAt { get; }

            internal ServerTask(Guid id, TaskState state, DateTime createdAt)
            {
                ID = id;
                State = state;
                CreatedAt = createdAt;
                Progress = 0;
                Result = null;
            }
            
            internal ServerTask(Task task)
            {
                ID = task.ID;
                State = task.State;
                CreatedAt = task.CreatedAt;
                Progress = task.Progress;
                Result = task.Result;
            }
        }
        
        /// <summary>
        /// Reads each feed item's "_liIU" dictionary and keeps only items with a string "version"
        /// and the "System" tag. Each becomes a server-type record whose Data JSON holds "range" (0
        /// when absent) and an optional "liReq" version and URL. A non-Guid item ID or an
        /// unparsable version throws and stops the whole batch before anything is synchronized.
        /// </summary>
        internal void Process(IEnumerable<JsonFeedItem> items)
        {
            var systemUpdates = new List<DAL.SystemUpdate>(16);
            // Maps each branch to its highest version, filled during the loop and read only after
            // every item has been collected.
            var branches = new Dictionary<string, Version>();

            foreach (var item in items)
            {
                if (!item.Custom.TryGetValue("_liIU", out var liIU))
                    continue;

                if (!(liIU is IDictionary<string, object> liIU2))
                    continue;
                
                if (!liIU2.TryGetValue("version", out liIU))
                    continue;

                if (!(liIU is string version))
                    continue;

                // Only process these type of items
                if (!item.Tags.Contains("System"))
                    continue;

                liIU2.TryGetValue("range", out var range);
                liIU2.TryGetValue("branch", out var branch);
                liIU2.TryGetValue("min", out var minimum);
                liIU2.TryGetValue("liReq", out var data);

                // outData is serialized into Data after the attachments run, so the "url" added to
                // liReq later still ends up in the stored JSON.
                var outData = new Dictionary<string, object>
                {
                    { "range", range ?? 0 }
                };
                
                Dictionary<string, object> liReq = null;
                // liReq is kept only when its "version" is a string, and only then can a "liReq"
                // attachment add its URL.
                if (data is IDictionary<string, object> liReq2 && liReq2.TryGetValue("version", out var liReqVersion) && liReqVersion is string)
                {
                    outData["liReq"] = liReq = new Dictionary<string, object>
                    {
                        ["version"] = liReqVersion.ToString()
                    };
                }
                
                var systemUpdate = new DAL.SystemUpdate(Guid.Parse(item.ID))
                {
                    Name = item.Title,
                    Type = (byte)SystemUpdateType.Server,
                    Version = version,
                    Description = item.ContentText,
                    ReleasedAt = item.Published,
                    ModifiedAt = item.Modified,
                    Branch = branch?.ToString(),
                    Minimum = minimum?.ToString(),
                    InfoUrl = item.ExternalURL ?? item.URL
                };

                foreach (var attachment in item.Attachments)
                {

                    // Only an attachment titled "binary" with the octet-stream MIME type supplies
                    // the download URL, size and hash; a hash that fails to convert leaves Hash
                    // null without dropping the item.
                    if (attachment.Title?.Equals("binary") == true)
                    {
                        if (attachment.MimeType?.Equals("application/octet-stream") == true)
                        {
                            systemUpdate.Url = attachment.URL;

                            if (attachment.Size != null)
                                systemUpdate.Size = attachment.Size.Value;

                            try
                            {
                                if (attachment.Custom.TryGetValue("hash", out var hash) && hash != null)
                                {
                                    systemUpdate.Hash = ConvertBytes.ToByteArray(hash.ToString());
                                }
                            }
                            catch
                            {
                                systemUpdate.Hash = null;
                            }
                        }
                    }
                    else if (liReq != null)
                    {
                        // Try read response requirement
                        if (attachment.Title?.Equals("liReq") == true)
                        {
                            liReq["url"] = attachment.URL;
                        }
                    }
                }

                systemUpdate.Data = JsonSerializer.ToString(outData);

                // If something seems wrong, skip
                if (systemUpdate.Url == null)
                    continue;
                
                // Keep track of latest release in this branch                
                var liVersion = new Version(systemUpdate.Version);
                // For branch "5.2" with items 5.2.4 and 5.2.5, the entry ends at 5.2.5.
                if (!branches.TryGetValue(systemUpdate.Branch, out var latestVersion) || liVersion > latestVersion)
                    branches[systemUpdate.Branch] = liVersion;

                systemUpdates.Add(systemUpdate);
            }

            foreach(var systemUpdate in systemUpdates)
            {
                // An update is Superseded when its branch has a higher version, so 5.2.4 is marked
                // and 5.2.5 is not.
                systemUpdate.Superseded = branches[systemUpdate.Branch] > new Version(systemUpdate.Version);
            }

            // The records are stored under the system database id, whichever parent this instance
            // was built for.
            DAL.SystemUpdates.Synchronize(Database.System.ID, systemUpdates);
        }
    }
}
