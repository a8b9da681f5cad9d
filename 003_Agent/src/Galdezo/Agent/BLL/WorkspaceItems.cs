/*
 * Keeps a workspace's items as wrappers over a DAL collection, rebuilt in full from a server list
 * and looked up by string ID. Each load builds a fresh dictionary and swaps it into a volatile
 * field, so readers such as Get, List and the ref collectors take no lock and see either the old
 * set or the new one. After a load, and on RefreshItems, each item's Enabled, Status, Installed
 * and Repairable values are recomputed from the zone's package set, with snapshot filters run on
 * background tasks. ApplyPackageSnapshot sets the same values for the items of one package only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Rest;
using WorkspaceItem = Galdezo.Agent.BLL.WorkspaceItem;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    public sealed class WorkspaceItems : EntitySet<string, WorkspaceItem>
    {
        private readonly Workspace _Workspace;
        /// <summary>
        /// Backing DAL rows; ReplaceItems clears and refills this same collection, then reloads
        /// from it.
        /// </summary>
        private readonly ICollection<Galdezo.Agent.DAL.WorkspaceItem> _data;
        public override Entity Parent => _Workspace;
        /// <summary>
        /// Serializes ReplaceItems calls; readers never take it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Replaced wholesale rather than mutated; after the constructor's LoadItems it always
        /// holds a case-insensitive dictionary.
        /// </summary>
        private volatile Dictionary<string, WorkspaceItem> _items = new(StringComparer.Ordinal);
        internal WorkspaceItems(Workspace workspace, ICollection<Galdezo.Agent.DAL.WorkspaceItem> data)
        {
            _Workspace = workspace;
            _data = data;
            LoadItems(data);
        }
        /// <summary>
        /// Add is refused for every caller; all other actions fall through to the base rules.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if(action.Equals(nameof(Add)))
                return false;
            return base.IsAuthorized(environment, action);
        }
        /// <summary>
        /// Duplicate IDs differing only in case collapse, so the last row wins.
        /// </summary>
        private void LoadItems(ICollection<Galdezo.Agent.DAL.WorkspaceItem> source)
        {
            var items = new Dictionary<string, WorkspaceItem>(source.Count,StringComparer.OrdinalIgnoreCase);
            foreach (var data in source)
            {
                items[data.ID] = new WorkspaceItem(_Workspace, data);
            }
            _items = items;
            // Status is computed only when an ambient context exists; otherwise items keep their
            // defaults until RefreshItems runs.
            if (items.Count > 0 && EnvironmentContextToken.Current != null )
                UpdateItemStatus(EnvironmentContextToken.Current, items);
        }
        internal void RefreshItems(EnvironmentContextToken context)
        {
            UpdateItemStatus(context, _items);
        }
        /// <summary>
        /// Only items whose package ID matches the snapshot's package are touched; Installed and
        /// Repairable are computed once and shared by all of them.
        /// </summary>
        internal void ApplyPackageSnapshot(EnvironmentContextToken context, PackageSnapshot snapshot)
        {
            var package = snapshot.Find<Galdezo.Agent.BLL.Package>();
            var installed = snapshot.CanInstall(context);
            var repairable = snapshot.CanRepair(context);
            foreach (var item in _items)
            {
                if (item.Value.Package != null && package.ID == item.Value.Package.ID)
                {
                    item.Value.Status = package.GetStatus(new ExecuteContext(context),item.Value.Snapshot.Stage);
                    item.Value.Installed = installed;
                    item.Value.Repairable = repairable;
                }
            }
        }
        /// <summary>
        /// Items are disabled when they have no package ref, when the zone lacks the package or has
        /// it disabled, or when the item's snapshot ID is not found in that package.
        /// </summary>
        private void UpdateItemStatus(EnvironmentContextToken context, Dictionary<string,WorkspaceItem> items)
        {
            var zone = Find<Zone>();
            var tasks = new List<System.Threading.Tasks.Task>(items.Count);
            var snapshots = new Dictionary<Guid, PackageSnapshot>(32);
            foreach (var item in items)
            {
                var workspaceItem = item.Value;
                if (workspaceItem.Package == null)
                {
                    workspaceItem.Enabled = false;
                    continue;
                }
                var package = zone.PackageSet.Get(workspaceItem.Package.ID);
                if(package == null || !package.Enabled)
                {
                    workspaceItem.Enabled = false;
                    continue;
                }
                var snapshot = package?.Snapshots.FindById(workspaceItem.Snapshot.ID);
                if(snapshot==null)
                {
                    workspaceItem.Enabled = false;
                    continue;
                }
                // Keyed by package ID, so items sharing a package take their status from the last
                // snapshot recorded for it.
                snapshots[package.ID] = snapshot;
                // No filters means always enabled; otherwise the filter match decides,
                // asynchronously.
                if (snapshot.Filters.IsEmpty)
                {
                    workspaceItem.Enabled = true;
                    continue;
                }
                // Each filter check runs on the thread pool and writes Enabled directly when it
                // completes.
                tasks.Add(System.Threading.Tasks.Task.Run(async () => {                    
                    workspaceItem.Enabled = await snapshot.Filters.MatchAsync(new ExecuteContext(context));
                }));
            }
            // Runs while filter tasks may still be pending; it sets only Status, Installed and
            // Repairable, not Enabled.
            foreach (var item in items)
            {
                if(item.Value.Package != null && snapshots.TryGetValue(item.Value.Package.ID,out var snapshot))
                {
                    item.Value.Status = snapshot.Find<Package>().GetStatus(new ExecuteContext(context),item.Value.Snapshot.Stage);
                    item.Value.Installed = snapshot.CanInstall(context);
                    item.Value.Repairable = snapshot.CanRepair(context);
                }
            }
            // Blocks the caller until every filter check has written Enabled, so callers see final
            // values on return.
            System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
            // 更新套件前面標頭圖
            var taskHandler = new PackageIcons(new ExecuteContext(context));
            zone.Tasks.Start(taskHandler, false);
        }
        /// <summary>
        /// Replaces the whole set: items absent from the new list disappear, and nothing is merged
        /// with the old rows.
        /// </summary>
        internal void ReplaceItems(ICollection<Galdezo.API.ServerAgent.V1.WorkspaceItem> workspaceItems)
        {
            lock (_sync)
            {
                _data.Clear();
                foreach (var item in workspaceItems)
                {
                    // With no shortcut ID the key is the item ID alone; otherwise it is
                    // "{ID}_{ShortcutID}", e.g. "p1_s2", so two shortcuts to one package stay
                    // distinct.
                    var dataItem = new Galdezo.Agent.DAL.WorkspaceItem
                    {
                        ID = string.IsNullOrEmpty(item.ShortcutID) || string.Equals(item.ShortcutID, "00000000-0000-0000-0000-000000000000") ? item.ID.ToString() : $"{item.ID}_{item.ShortcutID}",
                        Collection = item.Collection,
                        Package = new DAL.EntityRef { ID = item.ID, Type = (int)EntityType.Package },
                        Source = EntityRef.Create(item.Source),
                        Name = item.Name,
                        Icon = EntityRef.Create(item.Icon),
                        Type = item.Type,
                        AlternativeName = item.AlternativeName,
                        Excerpt = item.Excerpt,
                        Description = item.Description,
                        AutoLaunch = item.AutoLaunch,
                        Favorite = item.Favorite,
                        New = item.New,
                        Position = item.Position,
                        Editable = item.Editable,
                        Favorable = item.Favorable,
                        AutoLaunchable = item.AutoLaunchable,
                        Renamable = item.Renamable,
                        Updatable = item.Updatable,
                        Removable = item.Removable,
                        Web = item.Web,
                        Offline = item.Offline,
                        LaunchCount = item.LaunchCount,
                        LastLaunch = item.LastLaunch,
                        Snapshot = new Galdezo.Agent.DAL.WorkspaceItem.WorkspaceItemSnapshot
                        {
                            ID = item.Snapshot.ID,
                            Stage = item.Snapshot.Stage
                        },
                        Icons = new Galdezo.Agent.DAL.WorkspaceItem.WorkspaceItemIcons
                        {
                            Workspace = item.Icons.Workspace,
                            Desktop = item.Icons.Desktop,
                            StartMenu = item.Icons.StartMenu,
                            Taskbar = item.Icons.Taskbar,
                            MacDesktop = item.Icons.MacDesktop
                        },
                        Rating = new Galdezo.Agent.DAL.WorkspaceItem.WorkspaceItemRating
                        {
                            Total = item.Rating.Total
                        }
                    };
                    dataItem.Tags.AddRange(item.TagRefs);
                    dataItem.Categories.AddRange(item.CategoryRefs);
                    _data.Add(dataItem);
                }
                // Reloading from _data, not from the input, keeps the dictionary and the DAL rows
                // in step.
                LoadItems(_data);
            }
        }
        /// <summary>
        /// An unknown ID returns null, while a known but unviewable item throws, so callers can
        /// tell the two cases apart.
        /// </summary>
        public override WorkspaceItem Get(EnvironmentContextToken context, string id, Galdezo.Cache.CacheBehavior behavior = default, Galdezo.Cache.CacheAccess access = default)
        {
            if (!_items.TryGetValue(id, out var item))
                return null;
            if (!item.Authorized(context, "View"))
                throw new RestAccessDeniedException();
            return item;
        }
        /// <summary>
        /// Unviewable items are skipped silently; the dictionary is read when enumeration starts,
        /// so a later swap does not affect a running loop.
        /// </summary>
        public override IEnumerable<WorkspaceItem> List(EnvironmentContextToken context, Galdezo.Cache.CacheBehavior behavior = default, Galdezo.Cache.CacheAccess access = default)
        {
            foreach(var item in _items.Values)
            {
                if(item.Authorized(context,"View"))
                    yield return item;
            }
        }
        /// <summary>
        /// The same dictionary is passed to every item in turn, so snapshots accumulate across all
        /// items.
        /// </summary>
        internal void CollectSnapshots(ref Dictionary<Guid,PackageSnapshot> snapshots,ExecuteContext context)
        {
            foreach (var item in _items.Values)
            {
                item.CollectSnapshots(ref snapshots,context);
            }
        }
        /// <summary>
        /// Lazily flattens each item's refs in dictionary order.
        /// </summary>
        internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context,bool keepSampleChild)
        {
            foreach (var item in _items.Values)
            {
                foreach(var contentRef in item.GetContentRefs(context,keepSampleChild))
                    yield return contentRef;
            }
        }
    }
}
