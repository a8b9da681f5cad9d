/*
 * Reads and writes entity policy rows, each keyed by a parent Guid and a string id and holding a
 * policy Guid. When the cache behavior resolves to Bypass, reads go straight to the database.
 * Otherwise they are answered from a shared map of parent to id to policy, which a
 * CacheSynchronizer refreshes through Synchronize using the static version as the watermark for
 * incremental loads. GetPolicies prefers the map held by the current CacheScope and falls back to
 * the synchronizer. Writes run SQL directly, then reset the object version and commit the data
 * object, without touching the cached map themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Provides database methods for instances of the type 'EntityPolicy'.
    /// </summary>
    public static class EntityPolicies
    {
        private static long version;
        /// <summary>
        /// The synchronizer is given Synchronize as its refresh callback, and Synchronize receives
        /// the previous map as current.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>>> synchronizer = new CacheSynchronizer<Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>>>(Synchronize);
        private static readonly string InsertQuery = "INSERT INTO [EntityPolicies] ([ID], [Parent], [Policy]) VALUES (@ID, @Parent, @Policy)";
        private static readonly string GetQuery = "SELECT [ID], [Parent], [Policy], [ObjectVersion] FROM [EntityPolicies] WHERE [ID] = @ID AND [Parent] IN @Parent";
        private static readonly string ListQuery = "SELECT [ID], [Parent], [Policy], [ObjectVersion] FROM [EntityPolicies] WHERE [Parent] IN @Parent";
        private static readonly string ResolveQuery = "SELECT [Policy] FROM [EntityPolicies] WHERE [Parent] = @Entity AND [ID] IN @Identities";
        /// <summary>
        /// Returns two result sets, the global version first and the changed rows second; the WHERE
        /// 0 = 1 branch adds no rows and only fixes the column names for the UNION.
        /// </summary>
        private static readonly string SynchronizeQuery = "SELECT [GlobalVersion] FROM [SystemVersions] WHERE [SystemName] = 'Galdezo'; SELECT 0 AS Tag, NULL AS Parent, NULL AS ID, NULL AS Policy, NULL AS ObjectVersion WHERE 0 = 1 UNION ALL SELECT 1, Parent, ID, Policy, ObjectVersion FROM [EntityPolicies] WHERE ObjectVersion > @Version";
        private static readonly string UpdateQuery = "UPDATE [EntityPolicies] SET [Policy] = @Policy WHERE [ID] = @ID AND [Parent] = @Parent";
        private static readonly string ModifyQuery = "DELETE FROM [EntityPolicies] WHERE [Parent] = @Parent AND [ID] = @ID";
        private static readonly string DeleteQuery = "DELETE FROM [EntityPolicies] WHERE [Parent] = @Parent AND [ID] = @ID";

        private static Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> GetPolicies(CacheBehavior behavior)
        {
            CacheBehavior scopeBehavior = behavior;
            // The string is the key for this map within the scope; scopeBehavior is passed by ref,
            // so the scope's adjusted behavior is also used for the fallback below.
            Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> policies = CacheScope.Current?.Get<Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>>>("33d333bbb1e5b66da2d8d17c2cd200221d26e3218b03f13d0f029358e72391ccfe0d6e514ddf96db4ee50805960a52649c5c1e5f15a49e355a8588716210c687041ba1d1", ref scopeBehavior, () => synchronizer.Value(ref scopeBehavior));
            if (policies == null)
            {
                policies = synchronizer.Value(scopeBehavior);
            }

            return policies;
        }

        /// <summary>
        /// Saves the provided data object instance to the database.
        /// </summary>
        public static void Add(EntityPolicy data)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            Database.Execute(InsertQuery, options, new SqlParameter("c2f43500-343c-47bc-90fa-d5e550296ef8", data.ID), new SqlParameter("ca652ae6-c433-4cc8-991b-f40c5d88b3a4", data.Parent), new SqlParameter("09611a17-4ab8-4a57-96c1-177962e33b9d", data.Policy));
            // The insert does not read back the row's version, so ObjectVersion is zeroed. Commit
            // is reached only after Execute returns, so a failing insert leaves the object
            // uncommitted.
            data.ObjectVersion = 0UL;
            data.Commit();
        }

        /// <summary>
        /// Returns instance of data with the provided id if any.
        /// </summary>
        public static EntityPolicy Get(ICollection<global::System.Guid> parents, string id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);

            // Bypass reads from the database, and every other behavior is answered from the cached
            // map.
            if (behavior == CacheBehavior.Bypass)
            {
                using (SqlDataReader reader = Database.Query(GetQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter("c7ff02b8-9938-4ed2-8240-b4bbbf6dd337", id), TableTypeParameters.List("fa13fb79D94880cb6105c71d98724049Chcdae", parents)))
                {
                    if (reader.Read())
                    {
                        return ReadPolicy(reader, access);
                    }
                }

                return null;
            }

            Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> dictionary = GetPolicies(behavior);
            // Parents are checked in enumeration order and the first parent holding the id wins.
            // Cached id lookup is case-insensitive because inner maps use OrdinalIgnoreCase.
            foreach (global::System.Guid parent in parents)
            {
                Dictionary<string, EntityPolicy> policies;
                EntityPolicy policy;
                if (dictionary.TryGetValue(parent, out policies) && policies.TryGetValue(id, out policy))
                {
                    // The cached object is passed through Instance with the requested access
                    // rather than returned directly.
                    return policy.Instance<EntityPolicy>(access);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns instances of data assigned to the provided parents.
        /// </summary>
        public static IEnumerable<EntityPolicy> List(ICollection<global::System.Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            // Because List is an iterator, Process and the query run only when enumeration starts,
            // and the reader stays open until enumeration ends or the enumerator is disposed.
            CacheScope.Process(ref behavior, ref access, out options);

            if (behavior == CacheBehavior.Bypass)
            {
                using (SqlDataReader reader = Database.Query(ListQuery, QueryHint.Default, options | QueryOptions.None, TableTypeParameters.List("8EF5D028ED707895bc70f3c892709e1ed58eII", parents)))
                {
                    while (reader.Read())
                    {
                        yield return ReadPolicy(reader, access);
                    }
                }

                yield break;
            }

            Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> dictionary = GetPolicies(behavior);
            // A parent repeated in the collection yields its policies again; within one parent,
            // policies come in dictionary order.
            foreach (global::System.Guid parent in parents)
            {
                Dictionary<string, EntityPolicy> policies;
                if (dictionary.TryGetValue(parent, out policies))
                {
                    foreach (EntityPolicy policy in policies.Values)
                    {
                        yield return policy.Instance<EntityPolicy>(access);
                    }
                }
            }
        }

        /// <summary>
        /// Column order matches GetQuery and ListQuery: ID, Parent, Policy, ObjectVersion.
        /// </summary>
        private static EntityPolicy ReadPolicy(SqlDataReader reader, CacheAccess access)
        {
            EntityPolicy policy = new EntityPolicy(reader.GetString(0))
            {
                Parent = reader.GetGuid(1),
                Policy = reader.GetGuid(2)
            };
            policy.ObjectVersion = reader.GetTimestamp(3);
            return policy.InstanceSelf<EntityPolicy>(access);
        }

        /// <summary>
        /// Copies the outer map and every inner map, keeping case-insensitive ids, so incremental
        /// edits leave the previous map unchanged; the EntityPolicy objects themselves are shared
        /// by both maps.
        /// </summary>
        private static Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> CopyPolicies(Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> source)
        {
            Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> copy = new Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>>(source.Count);
            foreach (KeyValuePair<global::System.Guid, Dictionary<string, EntityPolicy>> pair in source)
            {
                copy[pair.Key] = new Dictionary<string, EntityPolicy>(pair.Value, StringComparer.OrdinalIgnoreCase);
            }

            return copy;
        }

        /// <summary>
        /// Applies rows changed since the stored version to the previous map, or builds a new map.
        /// If no rows arrive in incremental mode, current itself is returned. Otherwise the result
        /// is a copy of current with changes applied, or a map built only from the rows read.
        /// </summary>
        private static Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> Synchronize(object state, Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> current)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>> result = current;
            // With no previous map the version parameter is zero, so every row with a positive
            // ObjectVersion is returned.
            SqlDataReader reader = Database.Query(SynchronizeQuery, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & (~QueryOptions.None), new SqlParameter("719355c5-6dab-4261-b13f-7aad13ad63e0", current != null ? version : 0L));
            try
            {
                if (!reader.Read())
                {
                    throw new DalUnexpectedException("Unexpected missing result from 'ReadSynchronized' before loading data.d77c0281-4201-496b-b8ba-9f6b36540b55");
                }

                // The version is stored before any rows are applied and becomes the watermark for
                // the next call.
                version = reader.GetInt64(0);
                // Incremental mode needs reader.GetBoolean(1) to be true and a previous map to
                // exist; otherwise rows are applied to an empty map.
                bool incremental = reader.GetBoolean(1) && current != null;
                if (!reader.NextResult())
                {
                    // Zeroing the version before throwing makes the next call request all rows.
                    version = 0L;
                    throw new DalUnexpectedException("Unexpected missing result set from 'ReadSynchronized' when loading data.c6c97b3b-d5bd-4402-87c1-6af9d79a6a08");
                }

                int count = 0;
                while (reader.Read())
                {
                    // The result map is created on the first row only, so an incremental call with
                    // no rows returns the same current instance.
                    if (count++ == 0)
                    {
                        result = incremental ? CopyPolicies(current) : new Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>>(current != null ? current.Count : 0);
                    }

                    string id = reader.GetString(0);
                    global::System.Guid parent = reader.GetGuid(1);
                    // The first character of the change column chooses the action: 'I' or 'U' adds
                    // or replaces the entry, and any other character removes it. An empty string
                    // makes the indexer throw IndexOutOfRangeException.
                    switch (reader.GetString(2)[0])
                    {
                        case 'I':
                        case 'U':
                            Dictionary<string, EntityPolicy> added;
                            if (!result.TryGetValue(parent, out added))
                            {
                                // New inner maps start at capacity one and compare ids
                                // case-insensitively, matching CopyPolicies.
                                result[parent] = added = new Dictionary<string, EntityPolicy>(1, StringComparer.OrdinalIgnoreCase);
                            }

                            added[id] = new EntityPolicy(id)
                            {
                                Parent = parent,
                                Policy = reader.GetGuid(3),
                                ObjectVersion = reader.GetTimestamp(4)
                            };
                            break;
                        default:
                            Dictionary<string, EntityPolicy> removed;
                            if (result.TryGetValue(parent, out removed))
                            {
                                removed.Remove(id);
                                // An emptied parent is removed from the outer map, so TryGetValue
                                // for that parent then fails, as it would for a parent that never
                                // had policies.
                                if (removed.Count == 0)
                                {
                                    result.Remove(parent);
                                }
                            }

                            break;
                    }
                }

                // Example: a full reload that returns no rows yields an empty map rather than
                // keeping current.
                if (count == 0 && !incremental)
                {
                    result = new Dictionary<global::System.Guid, Dictionary<string, EntityPolicy>>();
                }
            }
            finally
            {
                // The reader is disposed even when a DalUnexpectedException is thrown above.
                if (reader != null)
                {
                    reader.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns identities of all policies assigned to a given entity.
        /// </summary>
        public static HashSet<global::System.Guid> Resolve(global::System.Guid entity, ICollection<string> identities, CacheBehavior behavior)
        {
            // Returns the policy Guids for the entity whose ids appear in identities; the HashSet
            // collapses several ids that point to one policy.
            QueryOptions options;
            CacheScope.Process(ref behavior, out options);
            HashSet<global::System.Guid> result = new HashSet<global::System.Guid>();
            int count = identities.Count;
            // An empty identity list returns an empty set without querying the database or the
            // cache.
            if (count == 0)
            {
                return result;
            }

            switch (behavior)
            {
                case CacheBehavior.Bypass:
                    using (SqlDataReader reader = Database.Query(ResolveQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter("45e5a92f-aedf-438f-a541-05176cdac2fc", entity), TableTypeParameters.List("23E0F343DB413b90981B9CD72ed054fa3", identities)))
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.GetGuid(0));
                        }
                    }

                    break;
                default:
                    Dictionary<string, EntityPolicy> policies;
                    // An entity with no cached policies leaves the result empty.
                    if (!GetPolicies(behavior).TryGetValue(entity, out policies))
                    {
                        break;
                    }

                    // Example: identities {"a", "x"} against cached ids "A" and "c" return only
                    // the policy of "A", because the match ignores case.
                    foreach (string identity in identities)
                    {
                        EntityPolicy policy;
                        if (policies.TryGetValue(identity, out policy))
                        {
                            result.Add(policy.Policy);
                        }
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Updates the provided data item in the database.
        /// </summary>
        public static void Set(EntityPolicy data)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            Database.Execute(UpdateQuery, options, new SqlParameter("bd933e5d-cf1c-482a-b187-b0b1118de28b", data.ID), new SqlParameter("5c7521ca-f8de-4adb-9648-8c44f1e42d55", data.Parent), new SqlParameter("96bbccc9-ad5e-4bd2-9844-a2a917dce361", data.Policy));
            // Same post-write steps as Add. The update's affected-row count is not checked, so the
            // object is committed even if no row matched.
            data.ObjectVersion = 0UL;
            data.Commit();
        }

        /// <summary>
        /// Performs a modify of an instance of the 'EntityPolicies' object if there are data modifications.
        /// </summary>
        public static void Modify(EntityPolicy data)
        {
            // Only properties reported by Changed are written; with none, no query runs and the
            // object is left uncommitted.
            ICollection<string> changed = data.Changed();
            if (changed.Count == 0)
            {
                return;
            }

            QueryBuilder builder = new QueryBuilder(ModifyQuery, new SqlParameter("c913213f-16a2-4ec0-a88c-8764f790fe92", data.Parent), new SqlParameter("24e1816f-b3e2-4867-9c0e-660fb40a6f2a", data.ID));
            // Policy is the only column added to the builder; Parent and ID serve as the row key.
            if (changed.Contains("Policy"))
            {
                builder.AddValue("Policy", data.Policy);
            }

            QueryOptions options;
            CacheScope.Process(out options);
            // When no row is affected the method returns before Commit, so the object still
            // reports its changes.
            if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0)
            {
                return;
            }

            data.Commit();
        }

        /// <summary>
        /// Deletes an item, identified by the provided id, from the database.
        /// </summary>
        public static bool Remove(global::System.Guid parent, string id)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // Returns true when at least one row matched both parent and id, and false otherwise.
            return Database.Execute(DeleteQuery, options, new SqlParameter("489598be-9ca7-427f-985c-910f704b8853", parent), new SqlParameter("2485ba66-339f-4077-b49a-6a12fb34288d", id)) > 0;
        }
    }
}
