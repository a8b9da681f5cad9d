/*
 * Serves named attributes attached to parent IDs, either straight from SQL Server or from an
 * in-memory map of parent ID to attribute name to attribute. Each read first lets
 * CacheScope.Process adjust the cache behavior, access and query options. Bypass then runs the
 * matching statement cut from the shared SQL template, and any other behavior reads the map
 * returned by Synchronize(CacheBehavior). The state/currentResult Synchronize refreshes that map:
 * it asks the server for changes since the stored counter and either patches a copy of the current
 * map or builds a new one. Multi-parent reads treat the first parent as the target and report
 * matches found under other parents as inherited copies.
 */
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
    public static class EntityAttributes
    {
        /// <summary>
        /// Holds the last counter value returned by the synchronize query and sends it back on the
        /// next refresh, so the server can answer with changes only. It is reset to 0 when a
        /// refresh returns no data set.
        /// </summary>
        static long counter;

        /// <summary>
        /// Guards the shared map; its Value calls yield the whole parent-to-name-to-attribute
        /// dictionary that every non-Bypass read works from.
        /// </summary>
        static readonly CacheSynchronizer<Dictionary<Guid, Dictionary<string, EntityAttribute>>> mutex = new CacheSynchronizer<Dictionary<Guid, Dictionary<string, EntityAttribute>>>(Synchronize);

        static readonly string selectByIDSQL;
        static readonly string selectByNameSQL;
        static readonly string selectByNameEitherSQL;
        static readonly string selectByParentSQL;
        static readonly string selectByParentEitherSQL;
        static readonly string selectByLinkSQL;
        static readonly string countByLinkSQL;
        static readonly string synchronizeSQL;
        static readonly string deleteSQL;

        /// <summary>
        /// Cuts each statement out of the single EntityAttributes template once, passing the start
        /// and end marker comments that bound it, so later calls only pick up a ready string.
        /// </summary>
        static EntityAttributes()
        {
            string sqlTemplate = SchemaUtilities.SqlTemplates["EntityAttributes"];

            selectByIDSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*SelectByID_Start*/", "/*SelectByID_End*/");
            selectByNameSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*SelectByName_Start*/", "/*SelectByName_End*/");
            selectByNameEitherSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*SelectByNameEither_Start*/", "/*SelectByNameEither_End*/");
            selectByParentSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*SelectByParent_Start*/", "/*SelectByParent_End*/");
            selectByParentEitherSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*SelectByParentEither_Start*/", "/*SelectByParentEither_End*/");
            selectByLinkSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*SelectByLink_Start*/", "/*SelectByLink_End*/");
            countByLinkSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*CountByLink_Start*/", "/*CountByLink_End*/");
            synchronizeSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*Synchronize_Start*/", "/*Synchronize_End*/");
            deleteSQL = sqlTemplate.Split_KHTQVVNDBTYZPE(ParseMode.SliceAfterPrefix, "/*Delete_Start*/", "/*Delete_End*/");
        }

        /// <summary>
        /// Prefers the copy held by the current CacheScope under the key EntityAttributes and lets
        /// the scope fall back to mutex.Value. With no scope, or a null from it, the map comes
        /// straight from mutex.
        /// </summary>
        private static Dictionary<Guid, Dictionary<string, EntityAttribute>> Synchronize(CacheBehavior behavior)
        {
            Dictionary<Guid, Dictionary<string, EntityAttribute>> result = CacheScope.Current?.Get<Dictionary<Guid, Dictionary<string, EntityAttribute>>>("EntityAttributes", ref behavior, () => mutex.Value(ref behavior));

            if (result == null) result = mutex.Value(behavior);

            return result;
        }

        /// <summary>
        /// Runs the SelectByID template as a non-query with the attribute's System, ID, Parent,
        /// Type, Link and Settings, then commits the object. The loop body runs once.
        /// </summary>
        public static void Set(EntityAttribute data)
        {
            QueryOptions options;

            while (true)
            {
                CacheScope.Process(out options);

                Database.Execute(
                    selectByIDSQL,
                    options,
                    new SqlParameter("System", data.System),
                    new SqlParameter("ID", data.ID),
                    new SqlParameter("Parent", data.Parent),
                    new SqlParameter("Type", data.Type),
                    new SqlParameter("Link", (object)data.Link ?? DBNull.Value),
                    new SqlParameter("Settings", (object)data.Settings ?? DBNull.Value)
                );

                break;
            }

            data.Commit();
        }

        /// <summary>
        /// Bypass reads the single row for this parent and name from the database and builds a
        /// fresh object. Otherwise two dictionary lookups run on the cached map, and a missing
        /// parent or missing name gives null.
        /// </summary>
        public static EntityAttribute Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            while (true)
            {
        
                CacheScope.Process(ref behavior, ref access, out options);

                if (behavior == CacheBehavior.Bypass)
                {
                    using (SqlDataReader reader = Database.Query(selectByNameSQL, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("Parent", parent), new SqlParameter("ID", name)))
                    {
                        if (reader.Read()) return Synchronize(reader, access);
                        return null;
                    }
                }
        

                Dictionary<string, EntityAttribute> dict;
                if (!Synchronize(behavior).TryGetValue(parent, out dict)) return null;

                EntityAttribute data;
                if (dict.TryGetValue(name, out data)) return data.Instance<EntityAttribute>(access);
        
                return null;
            }
        }

        public static EntityAttribute Get(ICollection<Guid> parents, string name, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            while (true)
            {
        
                CacheScope.Process(ref behavior, ref access, out options);
                
                // The first parent is the one the result is reported for; First throws on an empty
                // collection.
                Guid parent = parents.First();

                if (behavior == CacheBehavior.Bypass)
                {
                    using (SqlDataReader reader = Database.Query(selectByNameEitherSQL, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("ID", name), TableTypeParameters.List("Parent", parents)))
                    {
                        // The SQL decides the row order, and the Inherited flag comes from
                        // comparing the row's own parent with the target.
                        if (reader.Read()) return Synchronize(reader, parent, access);
                        return null;
                    }
                }
        
                Dictionary<Guid, Dictionary<string, EntityAttribute>> all = Synchronize(behavior);

                // Walks the parents in collection order and stops at the first one that holds the
                // name. For parents [A, B] with x only under B, the result is a new object with
                // Parent A and Inherited true, keeping B's version stamp.
                foreach (Guid current in parents)
                {
                    Dictionary<string, EntityAttribute> dict;
                    EntityAttribute data;

                    if (all.TryGetValue(current, out dict) && (dict.TryGetValue(name, out data)))
                    {
                        if (current.Equals(parent)) return data.Instance<EntityAttribute>(access);

                        // Building a copy instead of returning the cached object leaves the cached
                        // entry's Parent and Inherited unchanged.
                        EntityAttribute result = new EntityAttribute(data.ID) { Inherited = true, Parent = parent, System = data.System, Type = data.Type, Link = data.Link, Settings = data.Settings };
                        result.ObjectVersion = data.ObjectVersion;

                        return result.InstanceSelf<EntityAttribute>(access);
                    }
                }
        
                return null;
            }
        }

        /// <summary>
        /// As an iterator, nothing runs, CacheScope.Process included, until the caller starts
        /// enumerating. Under Bypass the reader stays open while rows are yielded and is closed
        /// when the enumeration ends or is disposed.
        /// </summary>
        public static IEnumerable<EntityAttribute> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            while (true)
            {
        
                CacheScope.Process(ref behavior, ref access, out options);

                if (behavior == CacheBehavior.Bypass)
                {
                    using (SqlDataReader reader = Database.Query(selectByParentSQL, QueryHint.Default, options | QueryOptions.None, new SqlParameter("Parent", parent)))
                    {
                        while (reader.Read())
                        {
                            yield return Synchronize(reader, access);
                        }
                    }
                }
                else
                {
                    Dictionary<string, EntityAttribute> dict;

                    // A parent with no attributes has no entry in the map, so this yields nothing.
                    if (Synchronize(behavior).TryGetValue(parent, out dict))
                    {
                        foreach (KeyValuePair<string, EntityAttribute> current in dict)
                        {
                            yield return current.Value.Instance<EntityAttribute>(access);
                        }
                    }
                }

                break;
            }
        }

        public static IEnumerable<EntityAttribute> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            while (true)
            {
        
                CacheScope.Process(ref behavior, ref access, out options);

                // As in the single-name overload, First picks the target and throws on an empty
                // collection, here only once enumeration starts.
                Guid parent = parents.First();

                if (behavior == CacheBehavior.Bypass)
                {
                    using (SqlDataReader reader = Database.Query(selectByParentEitherSQL, QueryHint.Default, options | QueryOptions.None, TableTypeParameters.List("Parent", parents)))
                    {
                        while (reader.Read())
                        {
                            yield return Synchronize(reader, parent, access);
                        }
                    }
                }
                else
                {
                    Dictionary<Guid, Dictionary<string, EntityAttribute>> all = Synchronize(behavior);
                    // The merge is keyed case-insensitively, so the target's entry hides a
                    // same-named entry of another parent even when the case differs.
                    Dictionary<string, EntityAttribute> dict = new Dictionary<string, EntityAttribute>(StringComparer.OrdinalIgnoreCase);

                    Dictionary<string, EntityAttribute> sourceDict;
                    Dictionary<string, EntityAttribute> destinationDict;

                    // The target comes first, so its entries go in before any other parent's, and
                    // later parents only fill names still missing. Example: A has x, B has x and
                    // y; the result holds A's own x and a y copied from B with Parent A and
                    // Inherited true.
                    foreach (Guid current in parents)
                    {
                        if (current.Equals(parent))
                        {
                            if (all.TryGetValue(current, out sourceDict))
                            {
                                foreach (KeyValuePair<string, EntityAttribute> pair in sourceDict) dict[pair.Key] = pair.Value;
                            }
                        }
                        else if (all.TryGetValue(current, out destinationDict))
                        {
                            foreach (KeyValuePair<string, EntityAttribute> pair in destinationDict)
                            {
                                if (!dict.ContainsKey(pair.Key))
                                {
                                    dict[pair.Key] = new EntityAttribute(pair.Value.ID) { Inherited = true, Parent = parent, System = pair.Value.System, Type = pair.Value.Type, Link = pair.Value.Link, Settings = pair.Value.Settings };
                                    dict[pair.Key].ObjectVersion = pair.Value.ObjectVersion;
                                }
                            }
                        }
                    }

                    foreach (KeyValuePair<string, EntityAttribute> pair in dict)
                    {
                        yield return pair.Value.Instance<EntityAttribute>(access);
                    }
                }

                break;
            }
        }

        public static IEnumerable<EntityAttribute> Linked(Guid link, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            while (true)
            {

                CacheScope.Process(ref behavior, ref access, out options);

                if (behavior == CacheBehavior.Bypass)
                {
                    using (SqlDataReader reader = Database.Query(selectByLinkSQL, QueryHint.Default, options | QueryOptions.None, new SqlParameter("Link", link)))
                    {
                        while (reader.Read())
                        {
                            yield return Synchronize(reader, access);
                        }
                    }
                }
                else
                {
                    // Scans every attribute of every parent. Comparing a null Link with the Guid
                    // gives false, so only attributes linked to this ID are yielded.
                    foreach (KeyValuePair<Guid, Dictionary<string, EntityAttribute>> alpha in Synchronize(behavior))
                    {
                        foreach (KeyValuePair<string, EntityAttribute> beta in alpha.Value)
                        {
                            if (beta.Value.Link == link) yield return beta.Value.Instance<EntityAttribute>(access);
                        }
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Bypass counts the linked rows on the server. Otherwise it does the same full scan as
        /// Linked, stopping at the first match, and reaches false when nothing matches.
        /// </summary>
        public static bool HasLinks(Guid link, CacheBehavior behavior)
        {
            QueryOptions options;

            while (true)
            {

                CacheScope.Process(ref behavior, out options);

                if (behavior == CacheBehavior.Bypass)
                {
                    return Database.ExecuteScalar<int>(countByLinkSQL, options | QueryOptions.None, new SqlParameter("Link", link)) > 0;
                }
                else
                {
                    foreach (KeyValuePair<Guid, Dictionary<string, EntityAttribute>> alpha in Synchronize(behavior))
                    {
                        foreach (KeyValuePair<string, EntityAttribute> beta in alpha.Value)
                        {
                            if ((beta.Value.Link.HasValue) && (link.Equals(beta.Value.Link.Value))) return true;
                        }
                    }
                }

                break;
            }

            return false;
        }

        /// <summary>
        /// Reads columns in the order 0 ID, 1 parent, 2 System, 3 Type, 4 Link, 5 Settings, 6
        /// timestamp; a NULL in Link or Settings becomes null.
        /// </summary>
        private static EntityAttribute Synchronize(SqlDataReader reader, CacheAccess cacheAccess)
        {
            EntityAttribute result = new EntityAttribute(reader.GetString(0)) { Parent = reader.GetGuid(1), System = reader.GetBoolean(2), Type = reader.GetByte(3), Link = reader.IsDBNull(4) ? (Guid?)null : reader.GetGuid(4), Settings = reader.IsDBNull(5) ? null : reader.GetString(5) };
            result.ObjectVersion = reader.GetTimestamp(6);
            result.Inherited = false;

            return result.InstanceSelf<EntityAttribute>(cacheAccess);
        }

        /// <summary>
        /// Reads the same columns, but reports the object under the target parent and marks it
        /// inherited when the row belongs to a different parent.
        /// </summary>
        private static EntityAttribute Synchronize(SqlDataReader reader, Guid parent, CacheAccess cacheAccess)
        {
            EntityAttribute result = new EntityAttribute(reader.GetString(0)) { Parent = parent, Inherited = reader.GetGuid(1) != parent, System = reader.GetBoolean(2), Type = reader.GetByte(3), Link = reader.IsDBNull(4) ? (Guid?)null : reader.GetGuid(4), Settings = reader.IsDBNull(5) ? null : reader.GetString(5) };
            result.ObjectVersion = reader.GetTimestamp(6);

            return result.InstanceSelf<EntityAttribute>(cacheAccess);
        }

        /// <summary>
        /// Makes a shallow copy: new outer and inner dictionaries, the inner ones case-insensitive
        /// again, holding the same EntityAttribute objects. This lets a differential refresh add
        /// and remove entries without changing the dictionaries reachable from currentResult.
        /// </summary>
        private static Dictionary<Guid, Dictionary<string, EntityAttribute>> Copy(Dictionary<Guid, Dictionary<string, EntityAttribute>> original)
        {
            Dictionary<Guid, Dictionary<string, EntityAttribute>> result = new Dictionary<Guid, Dictionary<string, EntityAttribute>>(original.Count);

            foreach (KeyValuePair<Guid, Dictionary<string, EntityAttribute>> parent in original)
            {
                result[parent.Key] = new Dictionary<string, EntityAttribute>(parent.Value, StringComparer.OrdinalIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// With no current map it asks with counter 0, otherwise with the stored counter. The first
        /// result set carries the new counter and whether the rows are differential, and the second
        /// carries rows tagged with an operation code.
        /// </summary>
        private static Dictionary<Guid, Dictionary<string, EntityAttribute>> Synchronize(object state, Dictionary<Guid, Dictionary<string, EntityAttribute>> currentResult)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            Dictionary<Guid, Dictionary<string, EntityAttribute>> result = currentResult;

            using (SqlDataReader reader = Database.Query(
                synchronizeSQL,
                QueryHint.Default,
                (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None,
                new SqlParameter("Counter", (currentResult == null) ? 0 : counter)
            ))
            {
                if (!reader.Read()) throw new DalUnexpectedException("The Synchronize procedure did not return a counter value");

                counter = reader.GetInt64(0);
                // Differential is honoured only when there is a map to patch; with a null
                // currentResult the rows always go into a new map.
                bool differential = reader.GetBoolean(1) && currentResult != null;

                if (!reader.NextResult())
                {
                    // Clearing the counter makes the next refresh ask from 0.
                    counter = 0;
                    throw new DalUnexpectedException("The Synchronize procedure did not return any data");
                }

                int count = 0;
                while (reader.Read())
                {
                    if (count++ == 0)
                    {
                        // First item returned in the result set in a non-empty reader, 
                        // either a full synchronize or a differential synchronize

                        result = differential ? Copy(currentResult) : new Dictionary<Guid, Dictionary<string, EntityAttribute>>((currentResult != null) ? currentResult.Count : 0);
                    }

                    // Row columns are 0 ID, 1 parent, 2 operation code, 3 System, 4 Type, 5 Link,
                    // 6 Settings, 7 timestamp.
                    string id = reader.GetString(0);
                    Guid parent = reader.GetGuid(1);
                    
                    // Only the first character of the operation code decides the case.
                    switch (reader.GetString(2)[0])
                    {
                        // Insert and update both overwrite the entry, creating the parent's
                        // dictionary on first use.
                        case 'I': // INSERT
                        case 'U': // UPDATE
                        {
                            Dictionary<string, EntityAttribute> dict;

                            if (!result.TryGetValue(parent, out dict))
                            {
                                result[parent] = dict = new Dictionary<string, EntityAttribute>(1, StringComparer.OrdinalIgnoreCase);
                            }

                            dict[id] = new EntityAttribute(id) { Parent = parent, System = reader.GetBoolean(3), Type = reader.GetByte(4), Link = reader.IsDBNull(5) ? (Guid?)null : reader.GetGuid(5), Settings = reader.IsDBNull(6) ? null : reader.GetString(6) };
                            dict[id].ObjectVersion = reader.GetTimestamp(7);
                            break;
                        }

                        // Delete and any unknown code remove the entry. A parent left empty is
                        // dropped, so lookups treat it as absent, just as a full load never holds
                        // an empty parent.
                        case 'D': // DELETE
                        default:
                        {
                            Dictionary<string, EntityAttribute> dict;
                            if (result.TryGetValue(parent, out dict))
                            {
                                dict.Remove(id);
                                if (dict.Count == 0) result.Remove(parent);
                            }

                            break;
                        }
                    }
                }
                
                // With a differential answer and no rows, result is still currentResult, so the
                // same map object stays in use.
                if ((count == 0) && !differential)
                {
                    // If the result was empty, expose an empty dictionary instead of NULL

                    result = new Dictionary<Guid, Dictionary<string, EntityAttribute>>();
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the row for this parent and name and returns true when at least one row was
        /// affected. This method does not touch the cached map.
        /// </summary>
        public static bool Unset(Guid parent, string name)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            return Database.Execute(deleteSQL, options, new SqlParameter("Parent", parent), new SqlParameter("ID", name)) > 0;
        }
    }
}
