/*
 * Reads and writes PackageState records in Database.PackageStates, matching a record by Parent and
 * ID and, for single-record calls, also by UserName. Get and List first run CacheScope.Process on
 * the caller's behavior and access, then pass the adjusted access to InstanceSelf on each result.
 * List returns every user's state for one Parent and ID pair.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;

namespace Galdezo.Agent.DAL
{
    public static class PackageStates
    {
        public static void AddOrUpdate(PackageState data)
        {
            // Upsert keys on all three fields, so a second call for the same parent, id and user
            // updates that user's record instead of adding another.
            Database.PackageStates.Upsert(data, JsonQuery.And(
                JsonQuery.Equal(nameof(PackageState.Parent), data.Parent),
                JsonQuery.Equal(nameof(PackageState.ID), data.ID),
                JsonQuery.Equal(nameof(PackageState.UserName), data.UserName)
            ));
            // Commit runs only after the upsert returns. If the write throws, the object is left
            // uncommitted.
            data.Commit();
        }

        public static PackageState Get(Guid parent, Guid id, string identity, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);
            // When no record matches, the null-conditional skips InstanceSelf and the method
            // returns null.
            return Database.PackageStates.FirstOrDefault(JsonQuery.And(
                        JsonQuery.Equal(nameof(PackageState.Parent), parent),
                        JsonQuery.Equal(nameof(PackageState.ID), id),
                        JsonQuery.Equal(nameof(PackageState.UserName), identity)
                ))?.InstanceSelf<PackageState>(access);
        }

        /// <summary>
        /// Matches the same three fields as AddOrUpdate. The removed count is discarded, so the
        /// caller cannot tell whether a record existed.
        /// </summary>
        public static void Remove(Guid parent, Guid id, string username)
        {
            Database.PackageStates.Remove(JsonQuery.And(
                JsonQuery.Equal(nameof(PackageState.Parent), parent),
                JsonQuery.Equal(nameof(PackageState.ID), id),
                JsonQuery.Equal(nameof(PackageState.UserName), username)
            ));
        }

        /// <summary>
        /// The iterator is lazy, so CacheScope.Process and the query run only when the caller
        /// starts enumerating.
        /// </summary>
        public static IEnumerable<PackageState> List(Guid parent, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);
            foreach (PackageState data in Database.PackageStates.Query(JsonQuery.And(
                        JsonQuery.Equal(nameof(PackageState.Parent), parent),
                        JsonQuery.Equal(nameof(PackageState.ID), id)
                    )))
                yield return data.InstanceSelf<PackageState>(access);
        }
    }
}
