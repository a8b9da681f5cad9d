/*
 * Stores and fetches Package records in Database.Packages, scoping each lookup to a Parent Guid so
 * that a package is found by its Parent and ID together. Add inserts and Modify updates, and each
 * commits the object after the write. Reads adjust caching through CacheScope.Process and return
 * objects via InstanceSelf.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
    public static class Packages
    {
        public static void Add(Package data)
        {
            // Insert is used here, while Modify updates by Parent and ID, so creating and changing
            // a package go through separate calls.
            Database.Packages.Insert(data);
            data.Commit();
        }

        public static Package Get(Guid parent, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);
            return Database.Packages.FirstOrDefault(JsonQuery.And(
                        JsonQuery.Equal(nameof(Package.Parent), parent),
                        JsonQuery.Equal(nameof(Package.ID), id)
                    ))?.InstanceSelf<Package>(access);
        }

        /// <summary>
        /// Runs lazily, and yields nothing when no packages sit under parent.
        /// </summary>
        public static IEnumerable<Package> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);
            foreach (Package data in Database.Packages.Query(JsonQuery.Equal(nameof(Package.Parent), parent)))
                yield return data.InstanceSelf<Package>(access);
        }

        public static void Modify(Package data)
        {
            // Matching uses data.Parent, so changing Parent before calling Modify targets records
            // under the new parent, not the old one.
            Database.Packages.Update(data, JsonQuery.And(
                JsonQuery.Equal(nameof(Package.Parent), data.Parent),
                JsonQuery.Equal(nameof(Package.ID), data.ID)
            ));
            data.Commit();
        }

        /// <summary>
        /// Returns true when at least one record was removed: a count of 1 gives true and 0 gives
        /// false.
        /// </summary>
        public static bool Remove(Guid parent, Guid id) =>
            Database.Packages.Remove(JsonQuery.And(
                JsonQuery.Equal(nameof(Package.Parent), parent),
                JsonQuery.Equal(nameof(Package.ID), id)
            )) > 0;
    }
}
