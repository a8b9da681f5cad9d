/*
 * Provides data access for workspace rows, serving each lookup either straight from SQL or from an
 * in-memory dictionary keyed by workspace ID. A CacheSynchronizer holds that dictionary and
 * refreshes it through _Versions, which reads the rows changed since _currentVersion and merges
 * them into a copy of the previous dictionary. Each public method first calls CacheScope.Process,
 * which sets the query options and may rewrite the behavior and access it is given. Bypass then
 * queries the database, and any other behavior reads the cached dictionary. Workspaces are
 * returned through Instance or InstanceSelf with the caller's access.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
    public static partial class Workspaces
    {
        private static long _currentVersion;
        /// <summary>
        /// The synchronizer calls _Versions with the previous dictionary, which is null on the
        /// first load.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, Workspace>> _cache = new CacheSynchronizer<Dictionary<Guid, Workspace>>(_Versions);

        /// <summary>
        /// The batch selects both the ID and the transaction ID, but Add reads only the first
        /// column through ExecuteScalar.
        /// </summary>
        private static readonly string _add = @"
DECLARE
   @id UNIQUEIDENTIFIER,
   @parent UNIQUEIDENTIFIER,
   @identity VARCHAR(128),
   @now DATETIMEOFFSET
BEGIN
   SET NOCOUNT ON
   INSERT INTO [Workspaces] ([ID], [Parent], [Identity], [LastAccessed])
   VALUES(@id, @parent, @identity, @now);
   SELECT @id, CURRENT_TRANSACTION_ID();
END";

        private static readonly string _get = @"
DECLARE
   @id UNIQUEIDENTIFIER
BEGIN
   SELECT [ID], [Parent], [Identity], [LastAccessed], [xmin]
   FROM [Workspaces]
   WHERE [ID] = @id;
END";

        private static readonly string _getIdentity = @"
DECLARE
   @identity VARCHAR(128),
   @parent UNIQUEIDENTIFIER
BEGIN
   SELECT [ID], [Parent], [Identity], [LastAccessed], [xmin]
   FROM [Workspaces]
   WHERE [Identity] = @identity AND
         [Parent] = @parent;
END";

        private static readonly string _list = @"
BEGIN
   SELECT c.[ID], c.[Parent], c.[Identity], c.[LastAccessed], c.[xmin]
   FROM [Workspaces] c, [sys].[dm_tran_current_snapshot]() s
   WHERE c.[Parent] = @parent AND
         (@parent = '00000000-0000-0000-0000-000000000000' OR c.[Parent] IN (SELECT [ID]
                                                                             FROM [Workspaces]
                                                                             WHERE [Parent] = '00000000-0000-0000-0000-000000000000' AND
                                                                                   [Identity] = 'default'
                                                                            ))
END";

        private static readonly string _clean;

        /// <summary>
        /// Produces the snapshot row first, then the changed rows whose xmin is newer than the
        /// minimum active transaction, then the current transaction ID. _Versions consumes only the
        /// first two result sets.
        /// </summary>
        private static readonly string _versions = @"
DECLARE
   @version BIGINT
BEGIN
   SET NOCOUNT ON
   SELECT [current_transaction_id], [transaction_id]
   FROM [sys].[dm_tran_current_snapshot]();
   IF @@ROWCOUNT = 0
      RAISERROR('peformance TBD: Unable to get current transaction snapshot', 16, 0)

   SELECT c.[ID], n.[operation], c.[Parent], c.[Identity], c.[LastAccessed], n.[xmin]
   FROM [Workspaces] c, [CHANGETABLE] (CHANGES [Workspaces], @version) n
   WHERE c.[id] = n.[ID] AND
         n.[xmin] > [dbo].[MinActiveTransactionId]()

   SELECT CURRENT_TRANSACTION_ID();
END";

        /// <summary>
        /// A current CacheScope can supply its own copy and may change behavior by ref. With no
        /// scope, or a null result from the scope, the synchronizer's value is read directly.
        /// </summary>
        private static Dictionary<Guid, Workspace> _Cache(CacheBehavior behavior) => CacheScope.Current?.Get<Dictionary<Guid, Workspace>>(_key, ref behavior, () => _cache.Value(ref behavior)) ?? _cache.Value(behavior);

        public static void Add(Workspace data)
        {
            QueryOptions options;
            do
            {
                CacheScope.Process(out options);
                // The ID returned by SQL overwrites data.ID, and ObjectVersion is reset to 0
                // before data.Commit runs.
                data.ID = Database.ExecuteScalar<Guid>(_add, options,
                                                       new SqlParameter(_id, data.ID),
                                                       new SqlParameter(_parent, data.Parent),
                                                       new SqlParameter(_identity, data.Identity));
                data.ObjectVersion = 0;
            } while (false);
            data.Commit();
        }

        public static Workspace Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            Workspace workspace;
            // The switch tests the behavior that Process settles on, not necessarily the one
            // passed in.
            CacheScope.Process(ref behavior, ref access, out options);
            switch (behavior)
            {
                case CacheBehavior.Bypass:
                    using (var reader = Database.Query(_get, QueryHint.Default, options | QueryOptions.None, new SqlParameter(_id, id)))
                    {
                        if (reader.Read())
                            return _Read(reader, access);
                    }
                    break;
                default:
                    var cache = _Cache(behavior);
                    // A cache miss returns default without falling back to the database.
                    if (cache.TryGetValue(id, out workspace))
                        return workspace.Instance<Workspace>(access);
                    break;
            }
            return default;
        }

        public static Workspace Get(Guid parent, string identity, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);
            // The cached path scans every entry, matching the parent exactly and the identity
            // case-insensitively. The Bypass path leaves the comparison to SQL.
            if (behavior != CacheBehavior.Bypass)
                foreach (var workspace in _Cache(behavior))
                {
                    if (parent.Equals(workspace.Value.Parent) &&
                        identity.Equals(workspace.Value.Identity, StringComparison.OrdinalIgnoreCase))
                        return workspace.Value.Instance<Workspace>(access);
                }
            else
                using (var reader = Database.Query(_getIdentity, QueryHint.Default, options | QueryOptions.None, new SqlParameter(_identity, identity), new SqlParameter(_parent, parent)))
                {
                    if (reader.Read())
                        return _Read(reader, access);
                }
            return default;
        }

        /// <summary>
        /// This is an iterator, so Process and the query run only at the first MoveNext. The loop
        /// body always ends in break, so it runs once.
        /// </summary>
        public static IEnumerable<Workspace> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            while (true)
            {
                CacheScope.Process(ref behavior, ref access, out var options);
                if (behavior == CacheBehavior.Bypass)
                {
                    // The reader stays open while the caller enumerates and is disposed when
                    // enumeration ends or the enumerator is disposed.
                    using (var reader = Database.Query(_list, QueryHint.Default, options | QueryOptions.None, new SqlParameter(_parent, parent)))
                    {
                        while (reader.Read())
                            yield return _Read(reader, access);
                    }
                    break;
                }
                var cache = _Cache(behavior);
                foreach (var workspace in cache.Values)
                {
                    if (parent.Equals(workspace.Parent))
                        yield return workspace.Instance<Workspace>(access);
                }
                break;
            }
        }

        /// <summary>
        /// Ordinals must follow the SELECT column order: ID, Parent, Identity, LastAccessed, xmin.
        /// </summary>
        private static Workspace _Read(SqlDataReader reader, CacheAccess access)
        {
            var data = new Workspace(reader.GetGuid(0))
            {
                Parent = reader.GetGuid(1),
                Identity = reader.GetString(2),
                LastAccessed = reader.GetDateTimeUtc(3),
                ObjectVersion = reader.GetTimestamp(4)
            };
            return data.InstanceSelf<Workspace>(access);
        }

        private static Dictionary<Guid, Workspace> _Versions(object _, Dictionary<Guid, Workspace> cache)
        {
            QueryOptions options;
            while (true)
            {
                CacheScope.Process(out options);
                // Version 0 is sent when there is no previous dictionary, so the change query
                // starts from the beginning and the whole table is loaded.
                var reader = Database.Query(_versions, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter(_version, cache != null ? _currentVersion : 0L));

                var result = cache;
                try
                {
                    if (!reader.Read()) // obtain next version
                        throw new DalUnexpectedException(string.Empty);
                    _currentVersion = reader.GetInt64(0);

                    // Incremental merging happens only when the snapshot row's second column reads
                    // true and a previous dictionary exists. Otherwise the rows are collected into
                    // a new, empty dictionary.
                    var fresh = reader.GetBoolean(1) && cache != null;
                    if (!reader.NextResult())
                    {
                        _currentVersion = 0;
                        throw new DalUnexpectedException(string.Empty);
                    }

                    int count = 0;
                    while (reader.Read())
                    {
                        // The new dictionary is created lazily on the first changed row. For
                        // example, with 10 cached entries and fresh true, one 'U' row yields a
                        // copy of all 10 with that entry replaced. With no rows and fresh true,
                        // the old instance is returned unchanged.
                        if (count++ == 0)
                            result = fresh ? new Dictionary<Guid, Workspace>(cache) : new Dictionary<Guid, Workspace>(cache != null ? cache.Count : 0);

                        var id = reader.GetGuid(0);
                        // The first character of the change operation decides the action: 'I' and
                        // 'U' insert or overwrite the entry, and any other value removes the ID.
                        switch (reader.GetString(1)[0])
                        {
                            case 'I':
                            case 'U':
                                result[id] = new Workspace(id)
                                {
                                    Parent = reader.GetGuid(2),
                                    Identity = reader.GetString(3),
                                    LastAccessed = reader.GetDateTimeUtc(4),
                                    ObjectVersion = reader.GetTimestamp(5)
                                };
                                break;
                            default:
                                result.Remove(id);
                                break;
                        }
                    }
                    // With no changed rows and no incremental merge, the result is an empty
                    // dictionary, so a null previous cache never comes back as null.
                    if (count == 0 && !fresh)
                        result = new Dictionary<Guid, Workspace>();
                }
                finally
                {
                    // The reader is disposed on both the normal path and the exception path.
                    reader.Dispose();
                }
                return result;
            }
        }

        public static bool Clean(int days, Guid? parent = default)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // A null parent is sent as DBNull. The method returns true only when the command
            // reports at least one affected row.
            return Database.Execute(_clean, options, 1800, new SqlParameter(_days, days), new SqlParameter(_parent, parent.HasValue ? parent.Value : (object)DBNull.Value)) > 0;
        }
    }
}
