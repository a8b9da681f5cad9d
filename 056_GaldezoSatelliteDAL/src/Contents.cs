/*
 * Reads and writes content rows. Add deduplicates by Size and Hash, and the other methods work by
 * ID or over the whole table.
 */
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;

namespace Galdezo.Satellite.DAL
{
    public static class Contents
    {
        /// <summary>
        /// GetOrAdd returns the row that matches both Size and Hash, or adds data when none does.
        /// duplicate is true when the returned object is not in the New state, and the result is
        /// always opened with ReadWrite access.
        /// </summary>
        public static Content Add(Content data, out bool duplicate)
        {
            var result = Database.ContentTable.GetOrAdd(data, JsonQuery.And(
                JsonQuery.Equal("Size", data.Size),
                JsonQuery.Equal("Hash", data.Hash)
            ));

            duplicate = (result.ObjectState != DataObjectState.New);

            return result.InstanceSelf<Content>(CacheAccess.ReadWrite);
        }

        /// <summary>
        /// global::System.Guid is spelled out because, inside this namespace, the name System
        /// resolves to the data type used for Database.SystemTable.
        /// </summary>
        public static Content Get(global::System.Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);

            var dbContent = Database.ContentTable.FirstOrDefault(JsonQuery.Equal("ID", id));

            if (dbContent == null)
                return null;

            return dbContent.InstanceSelf<Content>(access);
        }

        /// <summary>
        /// Nothing is read until enumeration starts, and then every row of the table is yielded.
        /// </summary>
        public static IEnumerable<Content> List(CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);

            foreach (var i in Database.ContentTable.Query())
            {
                yield return i.InstanceSelf<Content>(access);
            }
        }

        public static void Modify(Content data)
        {
            Database.ContentTable.Update(data, JsonQuery.Equal("ID", data.ID));

            data.Commit();
        }

        public static bool Remove(global::System.Guid id)
        {
            return Database.ContentTable.Remove(JsonQuery.Equal("ID", id)) > 0;
        }
    }
}
