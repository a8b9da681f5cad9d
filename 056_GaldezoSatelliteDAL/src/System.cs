/*
 * System is a single JSON-stored record that holds a Secret, kept in Database.SystemTable and
 * reached through Systems. Add inserts the record or throws DalDuplicateException, Modify updates
 * it by ID, and both then call Commit.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Json.Db;
using System;
using System.Linq;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class System : DataObject<Guid>
    {
        public byte[] Secret { get; set; }
        /// <summary>
        /// A new System gets a sequential Guid as its key and starts in the New state. The Guid
        /// constructor starts ReadOnly.
        /// </summary>
        public System() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        public System(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }

    public class Systems
    {
        public static void Add(System data)
        {
            if (!Database.SystemTable.Insert(data))
                throw new DalDuplicateException();

            data.Commit();
        }
        public static System Get(CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            // No filter is given, so Get returns the first row of the table, or null when the
            // table is empty.
            var result = Database.SystemTable.FirstOrDefault();
            if (result == null)
            {
                return null;
            }
            else return result.InstanceSelf<System>(access);
        }
        public static void Modify(System data)
        {
            Database.SystemTable.Update(data, JsonQuery.Equal("ID", data.ID));

            data.Commit();
        }
    }
}
