/*
 * Setting is a JSON-stored value with a String key and an optional Parent Guid, and Settings reads
 * and writes it in Database.SettingTable by the Parent and ID pair. The only write is Set, an
 * upsert that does not call Commit. Get and List run CacheScope.Process before building results
 * with InstanceSelf.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Json.Db;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Setting : DataObject<String>
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Guid? Parent { get; set; }
        public String Value { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public virtual bool ReadOnly { get; set; }
        /// <summary>
        /// The parameterless constructor starts in the New state with a null key, while the
        /// Guid-keyed types draw a sequential Guid. The String constructor starts in the ReadOnly
        /// state.
        /// </summary>
        public Setting() : base(DataObjectState.New, null) { }
        public Setting(String id) : base(DataObjectState.ReadOnly, id) { }
    }

    public static class Settings
    {
        public static Setting Get(Guid? parent, String id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            // parent is nullable and goes into the filter as given, so a null parent is compared
            // as a value rather than dropped from the filter.
            var result = Database.SettingTable.FirstOrDefault(JsonQuery.And(JsonQuery.Equal("Parent", parent), JsonQuery.Equal("ID", id)));
            if (result == null)
            {
                return null;
            }
            else return result.InstanceSelf<Setting>(access);
        }
        public static IEnumerable<Setting> List(Guid? parent, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);

            foreach (var o in Database.SettingTable.Query(JsonQuery.Equal("Parent", parent)))
            {
                yield return o.InstanceSelf<Setting>(access);
            }
        }
        public static void Set(Setting data)
        {
            Database.SettingTable.Upsert(data, JsonQuery.And(JsonQuery.Equal("Parent", data.Parent), JsonQuery.Equal("ID", data.ID)));
        }
        /// <summary>
        /// Clean takes a non-nullable Guid, so settings stored with no Parent can't be removed in
        /// bulk here. It returns true when at least one row was removed.
        /// </summary>
        public static bool Clean(Guid parent)
        {
            return Database.SettingTable.Remove(JsonQuery.Equal("Parent", parent)) > 0;
        }
        public static bool Remove(Guid? parent, String id)
        {
            return Database.SettingTable.Remove(JsonQuery.And(JsonQuery.Equal("Parent", parent), JsonQuery.Equal("ID", id))) > 0;
        }
    }
}
