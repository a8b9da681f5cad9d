/*
 * Stores file content records in the Agent_Contents collection and offers static add, get, list,
 * modify and remove calls on them. Each single-row call matches a record by both Parent and ID,
 * the fields that Database.Initialize indexes for this collection, so Initialize must run first.
 * Reads pass the cache behavior and access through CacheScope.Process before building instances.
 */
using System;
using Galdezo.DAL;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Json.Db;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Content : DataObject<Guid>
    {
        /// <summary>
        /// A new record gets a fresh sequential identifier and the New state, while the Guid
        /// constructor below marks a loaded record ReadOnly.
        /// </summary>
        public Content() : base(DataObjectState.New, SequentialGuid.NewGuid())
	    {
	    }

        public Content(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }

        public Guid Parent { get; set; }
        public byte State { get; set; }
        public long Size { get; set; }
        public byte[] Hash { get; set; }
        public string FileName { get; set; }
        public DateTime ModifiedAt { get; set; }
        public DateTime? AccessedAt { get; set; }
    }

    /// <summary> Provides functionality to handle content data object(s). </summary>
    public static class Contents
    {
        /// <summary> Adds specified data. </summary>
        public static void Add(Content data)
        {
            Database.Contents.Insert(data);
            data.Commit();
        }

        /// <summary> Gets a data. </summary>
        public static Content Get(Guid parent, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);
            // Returns null when no row matches, because the ?. operator skips InstanceSelf.
            return Database.Contents.FirstOrDefault(JsonQuery.And(JsonQuery.Equal(nameof(Content.Parent), parent), JsonQuery.Equal(nameof(Content.ID), id)))?.InstanceSelf<Content>(access);
        }

        /// <summary> Gets data list. </summary>
        public static IEnumerable<Content> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            // Because this method is an iterator, this call and the query run only when the caller
            // starts enumerating, not when List is called.
            CacheScope.Process(ref behavior, ref access);
            foreach (var i in Database.Contents.Query(JsonQuery.And(JsonQuery.Equal(nameof(Content.Parent), parent))))
            {
                yield return i.InstanceSelf<Content>(access);
            }
        }

        /// <summary> Modifies. </summary>
        public static void Modify(Content data)
        {
            // The row is matched by the object's Parent and ID, so both must equal the stored
            // values for the update to reach it.
            Database.Contents.Update(data, JsonQuery.And(JsonQuery.Equal(nameof(Content.Parent), data.Parent), JsonQuery.Equal(nameof(Content.ID), data.ID)));
            data.Commit();
        }

        /// <summary> Removes the described id. </summary>
        public static bool Remove(Guid parent, Guid id)
        {
            return Database.Contents.Remove(JsonQuery.And(JsonQuery.Equal(nameof(Content.Parent), parent), JsonQuery.Equal(nameof(Content.ID), id))) > 0;
        }
    }
}
