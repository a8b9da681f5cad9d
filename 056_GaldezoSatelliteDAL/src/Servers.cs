/*
 * Static accessors for Server records in Database.ServerTable, where each record is addressed by
 * its Parent and ID Guids together. Add and Modify write the record and then call Commit on the
 * object, while Set upserts without calling Commit. Get and List pass the cache options through
 * CacheScope.Process and then build each result with InstanceSelf.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Satellite.DAL
{
    public static class Servers
    {
        public static void Add(Server data)
        {
            // Insert signals a clash by returning false, which becomes DalDuplicateException, so
            // Commit runs only after a successful insert.
            if (!Database.ServerTable.Insert(data))
                throw new DalDuplicateException();

            data.Commit();
        }
        public static Server Get(Guid parent, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            var result = Database.ServerTable.FirstOrDefault(JsonQuery.And(JsonQuery.Equal("Parent", parent), JsonQuery.Equal("ID", id)));
            if (result == null)
            {
                return null;
            }
            else return result.InstanceSelf<Server>(access);
        }
        public static IEnumerable<Server> List(Guid parent, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);

            // List is an iterator, so nothing runs, not even CacheScope.Process, until the caller
            // starts enumerating the result.
            foreach (var o in Database.ServerTable.Query(JsonQuery.Equal("Parent", parent)))
            {
                yield return o.InstanceSelf<Server>(access);
            }
        }
        public static void Modify(Server data)
        {
            Database.ServerTable.Update(data, JsonQuery.And(JsonQuery.Equal("Parent", data.Parent), JsonQuery.Equal("ID", data.ID)));

            data.Commit();
        }
        public static void Set(Server data)
        {
            // Set inserts or replaces the record matched by Parent and ID and, unlike Add and
            // Modify, does not call Commit.
            Database.ServerTable.Upsert(data, JsonQuery.And(JsonQuery.Equal("Parent", data.Parent), JsonQuery.Equal("ID", data.ID)));
        }
        public static bool Clean(Guid parent)
        {
            // Removes every server under parent and returns true if at least one was removed, so a
            // parent with no servers gives false.
            return Database.ServerTable.Remove(JsonQuery.Equal("Parent", parent)) > 0;
        }
        public static bool Remove(Guid parent, Guid id)
        {
            return Database.ServerTable.Remove(JsonQuery.And(JsonQuery.Equal("Parent", parent), JsonQuery.Equal("ID", id))) > 0;
        }
    }
}
