/*
 * Provides data access for package entitlement records, answering reads from an in-memory index
 * that is kept in step with the database and sending writes to SQL. A synchronizer calls
 * OnSynchronize, which reads a version number and a flag, then a stream of insert, update and
 * delete rows, and either patches a copy of the previous index or builds a new one. The index
 * holds three views: entries grouped by the Package column and then by ID, entries keyed by Parent
 * and then by ID, and the set of parents that have an approver entry. Get and List read the Parent
 * view unless the behavior is Bypass, in which case they query the database, while Approvals and
 * Resolve always read the index. Add, Set, Modify and Remove write only to the database and do not
 * edit the index here; Add, Set and Modify call Commit on the entity after a successful write.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

#pragma warning disable XDE0013

namespace Galdezo.Server.DAL
{
  /// <summary>Manages package entitlement instances.</summary>
  public static class PackageEntitlements
  {
    /// <summary>Holds the last known cache version.</summary>
    private static Int64 _CacheVersion = 0;

    /// <summary>Stores the synchronization cache.</summary>
    private static readonly CacheSynchronizer<CacheStorage> _CacheSync;

    #region CacheStorage (CLASS)
    /// <summary>Provides structured storage for cache indexes.</summary>
    private class CacheStorage
    {
      /// <summary>Stores the parent index.</summary>
      internal Dictionary<Guid, Dictionary<String, List<PackageEntitlement>>> Parents;

      /// <summary>Stores the composite ID index.</summary>
      internal Dictionary<Guid, Dictionary<String, PackageEntitlement>> ParentsId;

      /// <summary>Stores the approvals index for ACL computations.</summary>
      internal HashSet<Guid> Approvals;
    }
    #endregion

    #region SQL Queries
    /// <summary>SQL query used by <see cref="Add(PackageEntitlement)"/>.</summary>
    private static readonly String _AddSql;

    /// <summary>SQL query used by <see cref="Get(Guid,String,CacheBehavior,CacheAccess)"/>.</summary>
    private static readonly String _GetSql;

    /// <summary>SQL query used by <see cref="List(Guid,CacheBehavior,CacheAccess)"/>.</summary>
    private static readonly String _ListSql;

    /// <summary>SQL query used by <see cref="OnSynchronize"/>.</summary>
    private static readonly String _SynchronizeSql;

    /// <summary>SQL query used by <see cref="Set(PackageEntitlement)"/>.</summary>
    private static readonly String _SetSql;

    /// <summary>SQL query used by <see cref="Modify(PackageEntitlement)"/>.</summary>
    private static readonly String _UpdateSql;

    /// <summary>SQL query used by <see cref="Remove(Guid,String)"/>.</summary>
    private static readonly String _RemoveSql;
    #endregion

    #region Cache Synchronization
    /// <summary>Retrieves the cached index.</summary>
    /// <param name="behavior">A <see cref="CacheBehavior"/> constant.</param>
    /// <returns>A <see cref="CacheStorage"/> instance.</returns>
    private static CacheStorage GetCache(CacheBehavior behavior)
    {
      // Asks the current cache scope, if there is one, for the index stored under this class's
      // name, and hands it a factory that pulls from the synchronizer; behavior is passed by
      // reference, so the scope may change it before the factory sees it.
      var cache = CacheScope.Current?.Get<CacheStorage>(nameof(PackageEntitlements), ref behavior, () => _CacheSync.Value(ref behavior));

      // When there is no current scope, or the scope yields null, the index comes straight from
      // the synchronizer using the possibly adjusted behavior.
      if (cache is null)
        cache = _CacheSync.Value(behavior);

      return cache;
    }

    /// <summary>Creates a copy of the specified cache.</summary>
    /// <param name="source">The <see cref="CacheStorage"/> instance to copy.</param>
    /// <returns>A new <see cref="CacheStorage"/> instance.</returns>
    private static CacheStorage Copy(CacheStorage source)
    {
      // The outer dictionaries are presized to the source counts, and Approvals is copied as a new
      // set, so removing a parent later leaves the source set intact.
      var copy = new CacheStorage
                 {
                   Parents = new(source.Parents.Count),
                   ParentsId = new(source.ParentsId.Count),
                   Approvals = new(source.Approvals)
                 };

      foreach (var parent in source.Parents)
      {
        // Each inner dictionary is rebuilt with OrdinalIgnoreCase, so ID lookups in the copy stay
        // case-insensitive, as they are in a freshly built index.
        var entries = copy.Parents[parent.Key] = new Dictionary<String, List<PackageEntitlement>>(parent.Value.Count, StringComparer.OrdinalIgnoreCase);

        // The new lists hold the same PackageEntitlement references, so adding or removing entries
        // in the copy leaves the source lists unchanged while the entity objects themselves are
        // shared.
        foreach (var entry in parent.Value)
          entries[entry.Key] = new List<PackageEntitlement>(entry.Value);
      }

      // The Parent/ID view is copied the same way; Add cannot meet a duplicate key because the
      // keys come from an existing dictionary.
      foreach (var parent in source.ParentsId)
        copy.ParentsId.Add(parent.Key, new Dictionary<String, PackageEntitlement>(parent.Value, StringComparer.OrdinalIgnoreCase));

      return copy;
    }

    /// <summary>Synchronizes the <paramref name="from"/> cache.</summary>
    /// <param name="state">State information supplied by the synchronizer.</param>
    /// <param name="from">A reference point for the cache validation and update. If <b>null</b> is
    /// specified, the cache will be rebuilt from scratch.</param>
    /// <returns>A reference to the new <see cref="CacheStorage"/> instance.</returns>
    /// <exception cref="DalUnexpectedException">The synchronization failed unexpectedly due to bad
    /// data.</exception>
    private static CacheStorage OnSynchronize(Object state, CacheStorage from)
    {
      // Until a row arrives, the result is the previous index itself, so an incremental update
      // with no rows returns the same instance.
      var cache = from;

      CacheScope.Process(out var options);

      // The stored version is sent only when a previous index exists; otherwise zero is sent.
      using var reader = Database.Query(_SynchronizeSql, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter(nameof(_CacheVersion), from is not null ? _CacheVersion : 0));

      // The first result set must have a row holding the new version and a flag, and a missing row
      // aborts the synchronization.
      if (!reader.Read())
        throw new DalUnexpectedException(nameof(_CacheVersion));

      // The version is recorded before any rows are applied, so an exception later in the loop
      // still leaves the newer version stored.
      _CacheVersion = reader.GetInt64(0);

      // An incremental patch needs both the flag from the database and a previous index to patch;
      // otherwise the rows are applied to an empty index.
      var update = reader.GetBoolean(1) && from is not null;

      // A missing second result set aborts the synchronization, and zeroing the version makes the
      // next synchronization send zero instead of the version just read.
      if (!reader.NextResult())
      {
        _CacheVersion = 0;

        throw new DalUnexpectedException(nameof(_UpdateSql));
      }

      // Counting rows lets the new index be allocated only when at least one row arrives.
      var count = 0;

      while (reader.Read())
      {
        // The first row picks the target: a copy of from when patching, so from is never changed,
        // or an empty index presized to from's counts.
        if (count++ == 0)
          cache = update ? Copy(from) : new CacheStorage
                  {
                    Parents = new(from is not null ? from.Parents.Count : 0),
                    ParentsId = new(from is not null ? from.ParentsId.Count : 0),
                    Approvals = new()
                  };

        // Ordinals 0 to 12 must follow the column order of the second SELECT in the
        // synchronization query: ID, Parent, Change and Package, then the flag and text columns,
        // then ObjectVersion.
        var id = reader.GetString(0);
        var parent = reader.GetGuid(1);
        // Only the first character of the change code is used to choose the branch.
        var change = reader.GetString(2)[0];

        switch (change)
        {
          // Inserts and updates share one path: the new entry replaces any entry for the same
          // Parent under this Package and ID, then the Parent/ID view and the approvals set are
          // refreshed.
          case 'I': case 'U':
            // The Package column keys the first view, so one ID can map to entries from several
            // parents under the same package.
            var package = reader.GetGuid(3);

            // Missing groups and lists are created on demand with capacity 1, and the inner
            // dictionary compares IDs case-insensitively.
            if (!cache.Parents.TryGetValue(package, out var entries))
              cache.Parents[package] = entries = new(1, StringComparer.OrdinalIgnoreCase);

            if (!entries.TryGetValue(id, out var list))
              entries[id] = list = new(1);

            // Only the first entry whose Parent matches is removed, so each Package, ID and Parent
            // combination keeps at most one entry as long as every change passes through here.
            for (var i = 0; i < list.Count; i++)
              if (list[i].Parent.Equals(parent))
              {
                list.RemoveAt(i);

                break;
              }

            // Events stays null for a database NULL; the other columns are read without null
            // checks.
            var item = new PackageEntitlement(id)
                       {
                         Parent = parent,
                         Publish = reader.GetByte(4),
                         Stage = reader.GetByte(5),
                         Managed = reader.GetBoolean(6),
                         Approver = reader.GetBoolean(7),
                         Desktop = reader.GetBoolean(8),
                         StartMenu = reader.GetBoolean(9),
                         Taskbar = reader.GetBoolean(10),
                         Events = !reader.IsDBNull(11) ? reader.GetString(11) : null,
                         ObjectVersion = reader.GetTimestamp(12)
                       };

            list.Add(item);

            // The Parent view is looked up before the approver check because the update branch
            // below reads it.
            if (!cache.ParentsId.TryGetValue(parent, out var index))
              cache.ParentsId[parent] = index = new(1, StringComparer.OrdinalIgnoreCase);

            // An approver entry always marks its parent, and since Approvals is a set, marking it
            // again has no effect.
            if (item.Approver)
            {
              cache.Approvals.Add(parent);
            }
            else if (change == 'U' && index.TryGetValue(item.ID, out var previous) && previous.Approver)
            {
              // This runs only when an update turns a former approver into a non-approver; the
              // parent keeps its mark if any other entry under it is still an approver.
              var clear = true;

              // The old entry is still in the index at this point, because the replacement is
              // stored only after this check, which is why previous is excluded. Example: parent P
              // holds "a" and "b", both approvers; updating "a" to non-approver finds "b", so P
              // stays in Approvals.
              foreach (var pair in cache.ParentsId[parent])
                if (pair.Value.Approver && pair.Value != previous)
                {
                  clear = false;

                  break;
                }

              if (clear)
                cache.Approvals.Remove(parent);
            }

            // Overwrites any entry with the same ID under this parent, matching the ID
            // case-insensitively.
            index[item.ID] = item;

            break;

          case 'D':
          default:
            // Every Package group is scanned for the ID, because the delete row's Package value is
            // not used to pick the group.
            foreach (var group in cache.Parents)
              if (group.Value.TryGetValue(id, out var matches))
              {
                var found = false;

                // The list is walked backwards so RemoveAt leaves the earlier indexes valid, and
                // only the first entry with the matching Parent is removed.
                for (var i = matches.Count - 1; i >= 0; i--)
                {
                  var entry = matches[i];

                  if (parent.Equals(entry.Parent))
                  {
                    matches.RemoveAt(i);

                    // When the removed entry was an approver, the parent loses its mark only if no
                    // other entry in this Package group with that parent is an approver.
                    if (entry.Approver)
                    {
                      var noApprover = true;

                      foreach (var identity in group.Value)
                        foreach (var other in identity.Value)
                          if (other.Parent.Equals(parent) && other.Approver)
                          {
                            noApprover = false;

                            break;
                          }

                      if (noApprover)
                        cache.Approvals.Remove(parent);
                    }

                    found = true;

                    break;
                  }
                }

                // Empty lists and empty groups are pruned so that no view holds an empty
                // container.
                if (matches.Count == 0)
                  group.Value.Remove(id);

                if (group.Value.Count == 0)
                  cache.Parents.Remove(group.Key);

                // Stopping after the first match means only one Package group loses the entry, and
                // enumeration of cache.Parents does not continue after that group was pruned.
                if (found)
                  break;
              }

            // The Parent view is cleaned up even when no Package group held the ID, and a parent
            // left with no entries is dropped.
            if (cache.ParentsId.TryGetValue(parent, out var remaining))
            {
              remaining.Remove(id);

              if (remaining.Count == 0)
                cache.ParentsId.Remove(parent);
            }

            break;
        }
      }

      // With no rows and no patch, a fresh empty index replaces the previous one, so a rebuild
      // that loads nothing empties the cache; with no rows and a patch, from is returned
      // unchanged.
      if (count == 0 && !update)
        cache = new CacheStorage
                {
                  Parents = new(),
                  ParentsId = new(),
                  Approvals = new()
                };

      return cache;
    }
    #endregion

    #region Static Constructor
    /// <summary>Initializes static members of the <see cref="PackageEntitlements"/> class.</summary>
    static PackageEntitlements()
    {
      // The synchronizer takes OnSynchronize as its rebuild callback; as static constructor code,
      // all of this runs before any member of the class is used.
      _CacheSync = new(OnSynchronize);

      // The parameter names match the nameof values that Add passes.
      _AddSql = """
                EXEC [Index].[SP_MAS_AddPackageEntitlement]
                    @Parent
                  , @ID
                  , @Publish
                  , @Stage
                  , @Managed
                  , @Approver
                  , @Desktop
                  , @StartMenu
                  , @Taskbar
                  , @Events
                ;
                """;

      _GetSql = "";

      _ListSql = "";

      // The first SELECT returns one row with the version and the reset flag. The second returns
      // either the full view, with deleted rows marked D, or the change feed since @Version, and
      // both are ordered by Package, Parent and ID.
      _SynchronizeSql = """
                        SELECT
                            (
                              SELECT MAX(Version_Entitlement)
                              FROM [Index].[TBL_GEN_Version]
                            ) [Version]
                          , IIF
                            (
                              (
                                SELECT COUNT([Snapshot])
                                FROM [Index].[TBL_MAS_PackageEntitlementSnapshot]
                              ) = 0, 1, 0
                            ) [Reset]
                        ;

                        IF @Version = 0
                          SELECT
                              [ID_PackageEntitlement] [ID]
                            , [FK_PackageEntitlement_Package] [Parent]
                            , IIF([DateDeleted] IS NOT NULL, 'D', 'I') [Change]
                            , [FK_PackageEntitlement_Entitlement] [Package]
                            , [TargetPublish] [Publish]
                            , [TargetStage] [Stage]
                            , [Managed]
                            , [Approver]
                            , [Desktop]
                            , [StartMenu]
                            , [Taskbar]
                            , [Events]
                            , 0 [ObjectVersion]
                          FROM [Index].[VIE_MAS_PackageEntitlement]
                        ELSE
                          SELECT
                              [ID]
                            , [Parent]
                            , [Change]
                            , [Package]
                            , [Publish]
                            , [Stage]
                            , [Managed]
                            , [Approver]
                            , [Desktop]
                            , [StartMenu]
                            , [Taskbar]
                            , [Events]
                            , [ObjectVersion]
                          FROM [Index].[TVF_MAS_PackageEntitlementChangesSince](@Version)
                        ORDER BY
                            [Package]
                          , [Parent]
                          , [ID]
                        ;

                        SELECT
                            [SnapshotID]
                          , [Product]
                          , [Package]
                          , [Parent]
                          , [Publish]
                          , [Stage]
                          , [Managed]
                          , [Approver]
                          , [Desktop]
                          , [StartMenu]
                          , [Taskbar]
                          , [Events]
                          , [ObjectVersion]
                        FROM [Index].[TVF_MAS_PackageEntitlementSnapshot](1)
                        ORDER BY
                            [Product]
                          , [Package]
                          , [Parent]
                        ;
                        """;

      _SetSql = "";

      _UpdateSql = "";

      _RemoveSql = "";
    }
    #endregion

    #region Add
    /// <summary>Records new package entitlement information.</summary>
    /// <param name="data">A reference to the <see cref="PackageEntitlement"/> instance to record.</param>
    public static void Add(PackageEntitlement data)
    {
      CacheScope.Process(out var options);

      // A null Events value is sent as DBNull.Value because a SqlParameter whose Value is null is
      // not sent as a SQL NULL.
      Database.Execute(_AddSql, options, new SqlParameter(nameof(data.Parent), data.Parent),
                                         new SqlParameter(nameof(data.ID), data.ID),
                                         new SqlParameter(nameof(data.Publish), data.Publish),
                                         new SqlParameter(nameof(data.Stage), data.Stage),
                                         new SqlParameter(nameof(data.Managed), data.Managed),
                                         new SqlParameter(nameof(data.Approver), data.Approver),
                                         new SqlParameter(nameof(data.Desktop), data.Desktop),
                                         new SqlParameter(nameof(data.StartMenu), data.StartMenu),
                                         new SqlParameter(nameof(data.Taskbar), data.Taskbar),
                                         new SqlParameter(nameof(data.Events), (Object)data.Events ?? DBNull.Value));

      // ObjectVersion is set to zero before Commit rather than read back from the database.
      data.ObjectVersion = 0;

      data.Commit();
    }

    /// <summary>Creates a <see cref="PackageEntitlement"/> instance from a stream.</summary>
    /// <param name="sr">Provides access to the data.</param>
    /// <param name="parent">Parent.</param>
    /// <param name="access">A <see cref="CacheAccess"/> constant.</param>
    /// <returns>A <see cref="PackageEntitlement"/> instance or <b>null</b>.</returns>
    private static PackageEntitlement Create(SqlDataReader sr, Guid parent, CacheAccess access)
    {
      // These ordinals follow the column order of the Get and List queries, not the
      // synchronization query: there are no Parent, Change or Package columns, and Parent comes
      // from the argument.
      var item = new PackageEntitlement(sr.GetString(0))
                 {
                   Parent = parent,
                   Publish = sr.GetByte(1),
                   Stage = sr.GetByte(2),
                   Managed = sr.GetBoolean(3),
                   Approver = sr.GetBoolean(4),
                   Desktop = sr.GetBoolean(5),
                   StartMenu = sr.GetBoolean(6),
                   Taskbar = sr.GetBoolean(7),
                   Events = !sr.IsDBNull(8) ? sr.GetString(8) : null,
                   ObjectVersion = sr.GetTimestamp(9)
                 };

      // Returns through InstanceSelf with the caller's access, while the cache path calls Instance
      // on a stored item.
      return item.InstanceSelf<PackageEntitlement>(access);
    }
    #endregion

    #region Get
    /// <summary>Obtains package entitlement information.</summary>
    /// <param name="parent">The <see cref="PackageEntitlement.Parent"/> of interest.</param>
    /// <param name="id">The <see cref="PackageEntitlement.ID"/> of interest.</param>
    /// <param name="behavior">A <see cref="CacheBehavior"/> constant.</param>
    /// <param name="access">A <see cref="CacheAccess"/> constant.</param>
    /// <returns>A <see cref="PackageEntitlement"/> instance or <b>null</b>.</returns>
    public static PackageEntitlement Get(Guid parent, String id, CacheBehavior behavior, CacheAccess access)
    {
      // The scope may change behavior and access, and it supplies the query options.
      CacheScope.Process(ref behavior, ref access, out var options);

      // Bypass goes to the database, and every other behavior is answered from the index.
      if (behavior == CacheBehavior.Bypass)
      {
        using var reader = Database.Query(_GetSql, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter(nameof(parent), parent), new SqlParameter(nameof(id), id));

        // If there is no row, the method falls through and returns null.
        if (reader.Read())
          return Create(reader, parent, access);
      }
      else
      {
        // Both lookups must succeed, and ID matching is case-insensitive, so "Pkg" finds an entry
        // stored as "pkg".
        if (GetCache(behavior).ParentsId.TryGetValue(parent, out var entries) && entries.TryGetValue(id, out var item))
          return item.Instance<PackageEntitlement>(access);
      }

      return null;
    }
    #endregion

    #region List
    /// <summary>Lists all the existing instances for the specified parent.</summary>
    /// <param name="parent">The <see cref="PackageEntitlement.Parent"/> of interest.</param>
    /// <param name="behavior">A <see cref="CacheBehavior"/> constant.</param>
    /// <param name="access">A <see cref="CacheAccess"/> constant.</param>
    /// <returns>An <see cref="IEnumerable{T}"/> enumeration.</returns>
    public static IEnumerable<PackageEntitlement> List(Guid parent, CacheBehavior behavior, CacheAccess access)
    {
      // This is an iterator, so nothing here runs, including this call, until enumeration starts.
      CacheScope.Process(ref behavior, ref access, out var options);

      if (behavior == CacheBehavior.Bypass)
      {
        // The reader stays open until enumeration ends or the enumerator is disposed.
        using var reader = Database.Query(_ListSql, QueryHint.Default, options | QueryOptions.None, new SqlParameter(nameof(parent), parent));

        while (reader.Read())
          yield return Create(reader, parent, access);
      }
      else if (GetCache(behavior).ParentsId.TryGetValue(parent, out var entries))
        foreach (var item in entries)
          yield return item.Value.Instance<PackageEntitlement>(access);
    }
    #endregion

    #region Approvals
    /// <summary>Lists all package identifiers where approval operations are entitled.</summary>
    /// <param name="packages">A collection that provides the scope of interest.</param>
    /// <param name="behavior">A <see cref="CacheBehavior"/> constant.</param>
    /// <returns>An <see cref="IEnumerable{T}"/> enumeration.</returns>
    public static IEnumerable<Guid> Approvals(IEnumerable<Guid> packages, CacheBehavior behavior)
    {
      CacheScope.Process(ref behavior);

      // The index is fetched once per enumeration, and the input order and duplicates are kept:
      // for packages [A, B, A] with only A marked, the result is A, A.
      var cache = GetCache(behavior);

      foreach (var package in packages)
        if (cache.Approvals.Contains(package))
          yield return package;
    }
    #endregion

    #region Resolve
    /// <summary>Resolves entitlements for a list of identities.</summary>
    /// <param name="zoneId">The zone identifier of interest.</param>
    /// <param name="identities">The list of identities.</param>
    /// <param name="behavior">A <see cref="CacheBehavior"/> constant.</param>
    /// <returns>An <see cref="IEnumerable{T}"/> enumeration.</returns>
    public static IEnumerable<PackageEntitlement> Resolve(Guid zoneId, ICollection<String> identities, CacheBehavior behavior)
    {
      // Resolve does not check for Bypass and always reads the index.
      CacheScope.Process(ref behavior);

      var cache = GetCache(behavior);

      // Items come out in identity order and then in list order, and they are the stored objects
      // themselves rather than results of Instance.
      if (cache.Parents.TryGetValue(zoneId, out var entries))
        foreach (var identity in identities)
          if (entries.TryGetValue(identity, out var list))
            foreach (var item in list)
              yield return item;
    }
    #endregion

    #region Set
    /// <summary>Sets package entitlement information.</summary>
    /// <param name="data">A reference to the <see cref="PackageEntitlement"/> instance to process.</param>
    public static void Set(PackageEntitlement data)
    {
      CacheScope.Process(out var options);

      // Sends the same parameter set as Add, including DBNull.Value for a null Events.
      Database.Execute(_SetSql, options, new SqlParameter(nameof(data.Parent), data.Parent),
                                         new SqlParameter(nameof(data.ID), data.ID),
                                         new SqlParameter(nameof(data.Publish), data.Publish),
                                         new SqlParameter(nameof(data.Stage), data.Stage),
                                         new SqlParameter(nameof(data.Managed), data.Managed),
                                         new SqlParameter(nameof(data.Approver), data.Approver),
                                         new SqlParameter(nameof(data.Desktop), data.Desktop),
                                         new SqlParameter(nameof(data.StartMenu), data.StartMenu),
                                         new SqlParameter(nameof(data.Taskbar), data.Taskbar),
                                         new SqlParameter(nameof(data.Events), (Object)data.Events ?? DBNull.Value));

      data.ObjectVersion = 0;

      data.Commit();
    }
    #endregion

    #region Modify
    /// <summary>Modifies package entitlement information.</summary>
    /// <param name="data">A reference to the <see cref="PackageEntitlement"/> instance to process.</param>
    public static void Modify(PackageEntitlement data)
    {
      // Changed() yields property names, and when nothing has changed there is no database call
      // and no Commit.
      var changed = data.Changed();

      if (changed.Count is 0)
        return;

      // Parent and ID are fixed parameters that identify the row, and each AddValue below appends
      // one changed column.
      var builder = new QueryBuilder(_UpdateSql, new SqlParameter(nameof(data.Parent), data.Parent), new SqlParameter(nameof(data.ID), data.ID));

      if (changed.Contains(nameof(data.Publish)))
        builder.AddValue(nameof(data.Publish), data.Publish);

      if (changed.Contains(nameof(data.Stage)))
        builder.AddValue(nameof(data.Stage), data.Stage);

      if (changed.Contains(nameof(data.Managed)))
        builder.AddValue(nameof(data.Managed), data.Managed);

      if (changed.Contains(nameof(data.Approver)))
        builder.AddValue(nameof(data.Approver), data.Approver);

      if (changed.Contains(nameof(data.Desktop)))
        builder.AddValue(nameof(data.Desktop), data.Desktop);

      if (changed.Contains(nameof(data.StartMenu)))
        builder.AddValue(nameof(data.StartMenu), data.StartMenu);

      if (changed.Contains(nameof(data.Taskbar)))
        builder.AddValue(nameof(data.Taskbar), data.Taskbar);

      // A null Events value is sent as DBNull.Value, as in Add.
      if (changed.Contains(nameof(data.Events)))
        builder.AddValue(nameof(data.Events), (Object)data.Events ?? DBNull.Value);

      CacheScope.Process(out var options);

      // If no rows are affected, the method returns before Commit, so the entity keeps its pending
      // changes.
      if (Database.Execute(builder.ToString(), options, builder.Parameters) is 0)
        return;

      data.Commit();
    }
    #endregion

    #region Remove
    /// <summary>Removes a package entitlement from an identity instance.</summary>
    /// <param name="parent">The zone to process.</param>
    /// <param name="id">The package to remove.</param>
    /// <returns>A <see cref="Boolean"/> value.</returns>
    public static Boolean Remove(Guid parent, String id)
    {
      CacheScope.Process(out var options);

      // Returns true when at least one row was affected; there is no entity here, so nothing is
      // committed.
      return Database.Execute(_RemoveSql, options, new SqlParameter(nameof(parent), parent), new SqlParameter(nameof(id), id)) > 0;
    }
    #endregion
  }
}
