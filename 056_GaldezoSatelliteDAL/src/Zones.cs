/*
 * Zone describes a zone bound to a server through ServerID, with a URL, a Secret and flags.
 * ZoneContent records a content Guid, a file name and times under a Parent Guid. Zones reads and
 * writes Zone rows in Database.ZoneTable. A Zone has two Guids: ID, its own row key drawn at
 * construction, and ZoneID, which GetByZone matches. Add and Modify call Commit after writing.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Zone : DataObject<Guid>
    {
        public Guid ZoneID { get; set; }
        public Guid ServerID { get; set; }
        public String Name { get; set; }
        public bool Enabled { get; set; }
        public bool Managed { get; set; }
        /// <summary>
        /// ConnectorSupport is the only flag that starts true; the others start false.
        /// </summary>
        public bool ConnectorSupport { get; set; } = true;
        public bool ContentSupport { get; set; }
        public String URL { get; set; }
        public byte[] Secret { get; set; }
        public Zone() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        public Zone(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
    /// <summary>
    /// This attribute applies to ZoneContent below, because the blank line does not detach it.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]

    public class ZoneContent : DataObject<Guid>
    {
        public Guid Parent { get; set; }
        public Guid Content { get; set; }
        public String Filename { get; set; }
        public DateTime? Modified { get; set; }
        public DateTime? AccessedAt { get; set; }
        public ZoneContent() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        public ZoneContent(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
}

namespace Galdezo.Satellite.DAL
{
    public static class Zones
    {
        public static void Add(Zone data)
        {
            if (!Database.ZoneTable.Insert(data))
                throw new DalDuplicateException();

            data.Commit();
        }

        public static Zone Get(Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            // ?. gives null when no row has this ID, the same result as the if/else form in the
            // other accessors.
            return Database.ZoneTable.FirstOrDefault(JsonQuery.Equal("ID", id))?.InstanceSelf<Zone>(access);
        }

        public static Zone GetByZone(Guid zoneId, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            // If several rows share this ZoneID, only the first match is returned.
            return Database.ZoneTable.FirstOrDefault(JsonQuery.Equal("ZoneID", zoneId))?.InstanceSelf<Zone>(access);
        }

        public static IEnumerable<Zone> List(CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);

            foreach (var o in Database.ZoneTable.Query())
                yield return o.InstanceSelf<Zone>(access);
        }

        public static void Modify(Zone data)
        {
            // The update is matched on ID alone, so a change to ZoneID made through Modify stays
            // on the same row.
            Database.ZoneTable.Update(data, JsonQuery.Equal("ID", data.ID));

            data.Commit();
        }

        public static bool Remove(Guid id)
        {
            // Returns true when a row with that ID was removed.
            return Database.ZoneTable.Remove(JsonQuery.Equal("ID", id)) > 0;
        }
    }
}
