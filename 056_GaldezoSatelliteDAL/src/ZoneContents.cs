using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;
using System;
using System.Collections.Generic;

namespace Galdezo.Satellite.DAL
{
    public static class ZoneContents
    {
        public static void Add(ZoneContent data)
        {
            if (!Database.ZoneContentTable.Insert(data))
                throw new DalDuplicateException();

            data.Commit();
        }

        public static ZoneContent Get(Guid parent, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            return Database.ZoneContentTable.FirstOrDefault(JsonQuery.And(JsonQuery.Equal("Parent", parent), JsonQuery.Equal("ID", id)))?.InstanceSelf<ZoneContent>(access);
        }

        public static IEnumerable<ZoneContent> List(Guid parent, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);

            foreach (var o in Database.ZoneContentTable.Query(JsonQuery.Equal("Parent", parent)))
                yield return o.InstanceSelf<ZoneContent>(access);
        }

        public static IEnumerable<ZoneContent> ListByContent(Guid content, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);

            foreach (var o in Database.ZoneContentTable.Query(JsonQuery.Equal("Content", content)))
                yield return o.InstanceSelf<ZoneContent>(access);
        }

        public static void Modify(ZoneContent data)
        {
            Database.ZoneContentTable.Update(data, JsonQuery.And(JsonQuery.Equal("Parent", data.Parent), JsonQuery.Equal("ID", data.ID)));

            data.Commit();
        }

        public static bool Remove(Guid parent, Guid id)
        {
            return Database.ZoneContentTable.Remove(JsonQuery.And(JsonQuery.Equal("Parent", parent), JsonQuery.Equal("ID", id))) > 0;
        }
    }
}
