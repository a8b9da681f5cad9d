/*
 * Loads and stores Policy records in SQL Server, serving reads either straight from the database
 * or from one shared dictionary cache keyed by ID. The cache is refreshed through Synchronize,
 * which asks for changes since lastVersion and then either patches a copy of the current
 * dictionary or builds a new one. Each public method first calls CacheScope.Process to fold the
 * ambient scope into its query options, and for reads into the cache behavior and access.
 * Parent-scoped reads accept a record under any listed parent but report it under the requested
 * parent, cloning cached objects instead of changing them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public static class Policies
    {
        /// <summary>
        /// Change marker from the last synchronize; it is static and shared by every refresh, so a
        /// failed or partial refresh affects the next one.
        /// </summary>
        private static long lastVersion;
        private static readonly CacheSynchronizer<Dictionary<Guid, Policy>> cache;
        private static readonly string insertQuery;
        private static readonly string getQuery;
        private static readonly string getByIdsQuery;
        private static readonly string listQuery;
        private static readonly string synchronizeQuery;
        private static readonly string updateQuery;
        private static readonly string deleteQuery;

        static Policies()
        {
            // Synchronize is the refresh callback that the cache invokes to produce its
            // dictionary.
            cache = new CacheSynchronizer<Dictionary<Guid, Policy>>(Synchronize);
            insertQuery = dm.cbd("", 58383);
            getQuery = dm.cbd("", 60806);
            getByIdsQuery = dm.cbd("", 62303);
            listQuery = dm.cbd("", 59237);
            synchronizeQuery = dm.cbd("", 60346);
            updateQuery = dm.cbd("", 58218);
            deleteQuery = dm.cbd("", 60370);
        }

        private static Dictionary<Guid, Policy> GetCache(CacheBehavior behavior)
        {
            // Inside an active CacheScope the dictionary is fetched through the scope, with the
            // shared cache as the fallback factory; with no scope, the shared cache is used
            // directly.
            return CacheScope.Current?.Get<Dictionary<Guid, Policy>>(dm.cbd("", 62802), ref behavior, () => cache.Value(ref behavior)) ?? cache.Value(behavior);
        }

        public static void Add(Policy data)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // Description and Filter are optional, so null is sent as DBNull.Value.
            Database.Execute(insertQuery, options,
                new SqlParameter(dm.cbd("", 59928), data.ID),
                new SqlParameter(dm.cbd("", 59996), data.Parent),
                new SqlParameter(dm.cbd("", 61921), data.Name),
                new SqlParameter(dm.cbd("", 60978), data.Type),
                new SqlParameter(dm.cbd("", 59839), data.Builtin),
                new SqlParameter(dm.cbd("", 61492), ((object) data.Description) ?? DBNull.Value),
                new SqlParameter(dm.cbd("", 60256), ((object) data.Filter) ?? DBNull.Value));
            // Version is reset and the object committed only after the insert call returns, so an
            // exception leaves the object uncommitted.
            data.ObjectVersion = 0ul;
            data.Commit();
        }

        public static Policy Get(Guid parent, ICollection<Guid> parents, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var data = Database.Query(getQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter(dm.cbd("", 63329), id)))
                {
                    if (data.Read())
                    {
                        var value = Read(data, access);
                        // A record whose stored parent is not in the allowed set is treated as not
                        // found.
                        if (!parents.Contains(value.Parent))
                        {
                            return null;
                        }
                        // The freshly read object is private to this call, so it can be relabelled
                        // with the requested parent in place.
                        value.Parent = parent;
                        return value;
                    }
                }
                return null;
            }
            Policy cached;
            if (!GetCache(behavior).TryGetValue(id, out cached))
            {
                return null;
            }
            if (!parents.Contains(cached.Parent))
            {
                return null;
            }
            if (!cached.Parent.Equals(parent))
            {
                // Cached objects are shared, so a read-only clone takes the new parent; the entry
                // in the dictionary keeps its stored parent.
                cached = cached.Clone<Policy>(DataObjectState.ReadOnly);
                cached.Parent = parent;
            }
            return cached.Instance<Policy>(access);
        }

        public static IEnumerable<Policy> Get(ICollection<Guid> ids, CacheBehavior behavior, CacheAccess access)
        {
            // Because this is an iterator, nothing here runs until enumeration; an empty ID set
            // then ends at once without touching scope or database.
            if (ids.Count == 0)
            {
                yield break;
            }
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var data = Database.Query(getByIdsQuery, QueryHint.Default, options | QueryOptions.None, TableTypeParameters.List(dm.cbd("", 58734), ids)))
                {
                    while (data.Read())
                    {
                        yield return Read(data, access);
                    }
                }
                yield break;
            }
            // The cached path scans every cached policy and keeps those whose ID is in the set, so
            // cost grows with cache size, not with the number of IDs.
            foreach (var item in GetCache(behavior).Values)
            {
                if (ids.Contains(item.ID))
                {
                    yield return item.Instance<Policy>(access);
                }
            }
        }

        public static IEnumerable<Policy> List(Guid parent, ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                // The query receives both the requested parent and the allowed parent set; rows
                // come back as read, without being relabelled here.
                using (var data = Database.Query(listQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter(dm.cbd("", 59807), parent), TableTypeParameters.List(dm.cbd("", 58068), parents)))
                {
                    while (data.Read())
                    {
                        yield return Read(data, access);
                    }
                }
                yield break;
            }
            foreach (var item in GetCache(behavior).Values)
            {
                if (!parents.Contains(item.Parent))
                {
                    continue;
                }
                // Items already under the requested parent are handed out as they are; items under
                // another allowed parent are cloned and relabelled below.
                if (item.Parent.Equals(parent))
                {
                    yield return item.Instance<Policy>(access);
                    continue;
                }
                var copy = item.Clone<Policy>(DataObjectState.ReadOnly);
                copy.Parent = parent;
                yield return copy.InstanceSelf<Policy>(access);
            }
        }

        private static Policy Read(SqlDataReader element, CacheAccess access)
        {
            // Column order is fixed: 0 ID, 1 parent, 2 name, 3 type, 4 builtin, 5 description, 6
            // filter, 7 version; description and filter may be NULL.
            var data = new Policy(element.GetGuid(0)) {
                Parent = element.GetGuid(1), Name = element.GetString(2), Type = element.GetByte(3), Builtin = element.GetBoolean(4)
            };
            data.Description = !element.IsDBNull(5) ? element.GetString(5) : null;
            data.Filter = !element.IsDBNull(6) ? element.GetString(6) : null;
            data.ObjectVersion = element.GetTimestamp(7);
            return data.InstanceSelf<Policy>(access);
        }

        private static Dictionary<Guid, Policy> Synchronize(object state, Dictionary<Guid, Policy> current)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            var element = current;
            using (var data = Database.Query(synchronizeQuery, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter(dm.cbd("", 62294), current != null ? lastVersion : 0L)))
            {
                // The first result set must hold one row with the new version and a flag saying
                // whether an incremental update is allowed.
                if (!data.Read())
                {
                    throw new DalUnexpectedException(dm.cbd("", 62785));
                }
                lastVersion = data.GetInt64(0);
                // An incremental update also needs an existing dictionary; on the first load
                // current is null, so a full load is used even if the server allows incremental.
                var incremental = data.GetBoolean(1) && current != null;
                if (!data.NextResult())
                {
                    // Resetting the version makes the next refresh ask from zero, forcing a full
                    // reload.
                    lastVersion = 0L;
                    throw new DalUnexpectedException(dm.cbd("", 58773));
                }
                var rows = 0;
                while (data.Read())
                {
                    if (rows++ == 0)
                    {
                        // The new dictionary is created only when the first change row arrives;
                        // with no rows, element stays as current and the same instance is returned
                        // unchanged.
                        element = incremental ? new Dictionary<Guid, Policy>(current) : new Dictionary<Guid, Policy>(current != null ? current.Count : 0);
                    }
                    var id = data.GetGuid(0);
                    switch (data.GetString(1)[0])
                    {
                        case 'I':
                        case 'U':
                            var value = new Policy(id) {
                                Parent = data.GetGuid(2), Name = data.GetString(3), Type = data.GetByte(4), Builtin = data.GetBoolean(5)
                            };
                            value.Description = !data.IsDBNull(6) ? data.GetString(6) : null;
                            value.Filter = !data.IsDBNull(7) ? data.GetString(7) : null;
                            value.ObjectVersion = data.GetTimestamp(8);
                            element[id] = value;
                            break;
                        default:
                            element.Remove(id);
                            break;
                    }
                }
                // A full load with no rows means there are no policies, so the result is an empty
                // dictionary rather than the previous one.
                if (rows == 0 && !incremental)
                {
                    element = new Dictionary<Guid, Policy>();
                }
            }
            return element;
        }

        public static void Modify(Policy data)
        {
            // Only Name, Description and Filter can be written here; other changed properties are
            // not sent to the update.
            var changed = data.Changed();
            if (changed.Count == 0)
            {
                return;
            }
            var builder = new QueryBuilder(updateQuery, new SqlParameter(dm.cbd("", 59227), data.ID));
            if (changed.Contains(dm.cbd("", 59926)))
            {
                builder.AddValue(dm.cbd("", 59926), data.Name);
            }
            if (changed.Contains(dm.cbd("", 63666)))
            {
                builder.AddValue(dm.cbd("", 63666), ((object) data.Description) ?? DBNull.Value);
            }
            if (changed.Contains(dm.cbd("", 57766)))
            {
                builder.AddValue(dm.cbd("", 57766), ((object) data.Filter) ?? DBNull.Value);
            }
            QueryOptions options;
            CacheScope.Process(out options);
            // When no row is affected the method returns without committing, so the object's
            // changes stay pending.
            if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0)
            {
                return;
            }
            data.Commit();
        }

        public static bool Remove(Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // True when at least one row was deleted, false when no row matched the ID.
            return Database.Execute(deleteQuery, options, new SqlParameter(dm.cbd("", 61779), id)) > 0;
        }
    }
}
