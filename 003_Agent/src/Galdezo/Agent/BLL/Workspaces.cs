/*
 * Keeps a zone's workspaces in memory, indexed by user name and loaded from the data layer at
 * construction. Fetch, Clean and Add work under the save lock and assign a new dictionary instead
 * of changing the one already assigned, so lock-free readers such as GetByUserName, List and the
 * collect methods each iterate a stable snapshot. GetOrCreateWorkspace checks that snapshot first
 * and checks again under the lock before calling Add, which commits the workspace and only then
 * indexes it. Lookup by ID is always refused; callers reach workspaces by user name or by listing.
 */
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using System.Collections.Concurrent;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL;

public sealed class Workspaces : EntitySet<Guid, Workspace>
{
    readonly Zone myZone;

    public override Entity? Parent => myZone;

    readonly object save = new object();
    /// <summary>
    /// One workspace per user name; storing another under the same key replaces the earlier one.
    /// </summary>
    volatile Dictionary<string, Workspace> workspacesByUserName = new();

    internal Workspaces(Zone zone)
    {
        myZone = zone;

        Fetch();
    }

    void Fetch()
    {
        // Without a zone the index stays empty.
        if (myZone is null)
            return;

        // The current count only sizes the new dictionary; its entries come entirely from the data
        // layer.
        var workspacesByUserName = new Dictionary<string, Workspace>(this.workspacesByUserName.Count);

        lock (save)
        {
            // Each record's UserName is taken to be non-null; two records with the same user name
            // keep the later one.
            foreach (var dataWorkspace in DAL.Workspaces.List(myZone.ID, CacheBehavior.Default, CacheAccess.Read))
                workspacesByUserName[dataWorkspace.UserName!] = new Workspace(myZone, dataWorkspace);

            this.workspacesByUserName = workspacesByUserName;
        }
    }

    internal void ClearAll(EnvironmentContextToken environment)
    {
        // A zero age puts the limit at the current time, so every workspace last updated at or
        // before now is deleted.
        Clean(environment, TimeSpan.Zero);
    }

    /// <summary>
    /// expiresAt is an age, not a moment: with 30 minutes at 12:00 UTC the limit is 11:30, so a
    /// workspace last updated at 11:29 is deleted and one at 11:31 is kept.
    /// </summary>
    public void Clean(EnvironmentContextToken context, TimeSpan expiresAt)
    {
        //
        // Build the line at which any inactive workspace will be cleaned up.
        //

        DateTime limit = DateTime.UtcNow - expiresAt;

        //
        // Lock the complete hash set of items to not loose data in concurrent threads.
        //

        lock (save)
        {
            // Works on a copy so readers that hold the current dictionary keep iterating it
            // unchanged.
            var workspaces = new Dictionary<string, Workspace>(workspacesByUserName);

            //
            // Iterate through all items and look for items which have been used longer
            // then the given interval.
            //

            foreach (var me in workspaces.Values.ToList())
            {
                //
                // If the current workspace is not valid anymore, remove it and
                // also remove it from the internal list.
                //

                if (me.LastUpdated <= limit)
                {
                    // The workspace is deleted first, then removed from the copy under its
                    // OwnerName key.
                    me.Delete(context);
                    workspaces.Remove(me.OwnerName);
                }
            }

            workspacesByUserName = workspaces;
        }
    }

    /// <summary>
    /// Creates and commits a workspace with no user name; this method does not put it into the
    /// user-name index.
    /// </summary>
    internal Workspace CreateWorkspace(EnvironmentContextToken context, AccessTokenWorkspace accessTokenWorkspace)
    {
        var result = new Workspace(myZone, new DAL.Workspace(accessTokenWorkspace.WorkspaceID)
        {
            Parent = accessTokenWorkspace.ZoneID,
            UserName = null
        });

        result.Commit(context);
        return result;
    }

    internal Workspace? GetOrCreateWorkspace(EnvironmentContextToken context, UserSession session, AccessTokenWorkspace? accessTokenWorkspace)
    {
        if (accessTokenWorkspace is null)
            return null;

        // A new workspace is needed when the user has none or theirs has a different ID than the
        // token's workspace; Add then replaces the old entry under the same owner name.
        if (!workspacesByUserName.TryGetValue(session.Name, out Workspace? result) || !result.ID.Equals(accessTokenWorkspace.WorkspaceID))
        {
            Zone zone = myZone;
            DAL.Workspace dalWorkspace = new()
            {
                ID = accessTokenWorkspace.WorkspaceID,
                Parent = accessTokenWorkspace.ZoneID,
                UserName = session.Name
            };

            // Built outside the lock, so it may be discarded if another thread indexes a matching
            // workspace first.
            var newWorkspace = new Workspace(zone, dalWorkspace);
            lock (save)
            {
                // Second check under the lock: if another thread already stored a matching
                // workspace, result is that one and no new workspace is added.
                if (!workspacesByUserName.TryGetValue(session.Name, out result) || !result.ID.Equals(accessTokenWorkspace.WorkspaceID))
                    Add(context, result = newWorkspace);
            }
        }

        // Found and new workspaces both need view rights; a failure throws here, whereas
        // GetByUserName returns null.
        if (!result.Authorized(context, BLL.Authorization.View))
            throw new RestAccessDeniedException();

        return result;
    }

    public override void Add(EnvironmentContextToken context, Workspace entity)
    {
        // Only workspaces not yet stored are accepted.
        if (entity.ObjectState != Galdezo.DAL.DataObjectState.New)
            throw new ArgumentException(Resourcen.Picture_AppID_Invalid, "package");

        lock (save)
        {
            // Committed before it is indexed, so if Commit throws the index stays unchanged.
            entity.Commit(context);
            var workspaces = new Dictionary<string, Workspace>(workspacesByUserName);
            workspaces[entity.OwnerName] = entity;
            workspacesByUserName = workspaces;
        }
    }

    public override Workspace Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        // Always refuses; workspaces are looked up by user name instead.
        throw new RestAccessDeniedException();
    }

    public Workspace? GetByUserName(EnvironmentContextToken context, string username, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        // A missing entry and one the caller may not view both give null.
        if (!workspacesByUserName.TryGetValue(username, out Workspace? result) || result is null)
            return null;

        if (!result.Authorized(context, BLL.Authorization.View))
            return null;

        return result;
    }

    public override IEnumerable<Workspace> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        foreach (var item in workspacesByUserName.Values)
        {
            if (!item.Authorized(context, BLL.Authorization.View))
                continue;

            yield return item;
        }
    }

    internal void CollectPackageSnapshots(ref Dictionary<Guid, PackageSnapshot> packages, ExecuteContext context)
    {
        foreach (var me in workspacesByUserName.Values)
            me.CollectPackages(ref packages, context);
    }

    /// <summary>
    /// Gathers content references from recently active workspaces reached through sessions and
    /// through the index, keyed by content ID so each one appears once; with maxLastActive of one
    /// hour, only workspaces updated in the last hour count.
    /// </summary>
    internal IEnumerable<ContentRef> CollectContentRefs(ExecuteContext context, bool agent, TimeSpan maxLastActive)
    {
        Dictionary<Guid, ContentRef> content = new Dictionary<Guid, ContentRef>(64);
        DateTime limit = DateTime.UtcNow - maxLastActive;

        // A workspace reachable both through a session and through the index is enumerated twice,
        // but the dictionary still keeps one entry per content ID.
        foreach (var session in myZone.Sessions.List())
        {
            var workspace = session.Context?.Workspace;
            if (workspace is not null && limit <= workspace.LastUpdated)
            {
                foreach (var item in workspace.EnumerateContent(context, agent))
                    content[item.ID] = item;
            }
        }

        foreach (var workspace in workspacesByUserName.Values)
        {
            if (limit <= workspace.LastUpdated)
            {
                foreach (var item in workspace.EnumerateContent(context, agent))
                    content[item.ID] = item;
            }
        }

        return content.Values;
    }
}
