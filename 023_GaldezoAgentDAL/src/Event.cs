/*
 * Stores agent events in the Agent_Events collection and moves them through a send cycle. Fetch
 * picks up a parent's unsent events and marks them sent. The caller then passes those IDs to
 * UpdateSent, which deletes them, or with revert clears their Sent flag so the next Fetch returns
 * them again. Get, List, Modify and Remove address single rows by Parent and ID.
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
    public sealed class Event : DataObject<Guid>
    {
        public Event() : base(DataObjectState.New, SequentialGuid.NewGuid())
	    {
	    }

        public Event(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }

        public Guid Parent { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Identity { get; set; }
        public DateTime CreatedAt { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Dictionary<string, object> Details { get; set; }
        public bool Sent { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public List<Guid> Entities { get; set; } = new List<Guid>();
    }

    /// <summary> Provides functionality to handle event data object(s). </summary>
    public static class Events
    {
        /// <summary> Adds specified data. </summary>
        public static void Add(Event data)
        {
            // Any exception from Insert or Commit is caught and dropped, so callers get no signal
            // whether the event was stored.
            try
            {
                Database.Events.Insert(data);
                data.Commit();
            }
            catch
            {
            }
        }

        /// <summary> Gets a data. </summary>
        public static Event Get(Guid parent, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access);
            // Returns null when no event matches both keys.
            return Database.Events.FirstOrDefault(JsonQuery.And(JsonQuery.Equal(nameof(Event.Parent), parent), JsonQuery.Equal(nameof(Event.ID), id)))?.InstanceSelf<Event>(access);
        }

        /// <summary> Gets data list. </summary>
        public static IEnumerable<Event> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            // This call and the query run only when enumeration begins, because List is an
            // iterator.
            CacheScope.Process(ref behavior, ref access);
            foreach (var i in Database.Events.Query(JsonQuery.Equal(nameof(Event.Parent), parent)))
            {
                yield return i.InstanceSelf<Event>(access);
            }
        }

        public static IEnumerable<Event> Fetch(Guid parent)
        {
            // The results are collected eagerly, so each matched row is flagged and written before
            // the caller sees any of them.
            var events = new List<Event>(64);

            foreach (var i in Database.Events.Query(JsonQuery.And(JsonQuery.Equal(nameof(Event.Parent), parent), JsonQuery.Equal(nameof(Event.Sent), false))))
            {
                // The flag is set before the row is written, so a later Fetch skips it. For
                // example, three unsent events give three updates and a three-item list, and a
                // second Fetch right after returns none of them.
                i.Sent = true;

                Database.Events.Update(i, JsonQuery.Equal(nameof(Event.ID), i.ID));
                events.Add(i.InstanceSelf<Event>(Galdezo.Cache.CacheAccess.ReadWrite));
            }

            return events;
        }

        public static void UpdateSent(IEnumerable<Guid> events, bool revert)
        {
            if (revert)
            {
                // The resets run inside one transaction opened with autoCommit true, and the
                // transaction is disposed when this if block ends.
                using var transaction = Database.BeginTransaction();

                foreach (var i in Database.Events.Query(JsonQuery.Contains(nameof(Event.ID), events)))
                {
                    i.Sent = false;
                    Database.Events.Update(i, JsonQuery.Equal(nameof(Event.ID), i.ID));
                }
            }
            else
            {
                // Without revert, the events are deleted outright rather than marked.
                Database.Events.Remove(JsonQuery.Contains(nameof(Event.ID), events));
            }
        }

        /// <summary> Modifies. </summary>
        public static void Modify(Event data)
        {
            // The row is matched by Parent and ID, and Commit is called only after Update returns.
            Database.Events.Update(data, JsonQuery.And(JsonQuery.Equal(nameof(Event.Parent), data.Parent), JsonQuery.Equal(nameof(Event.ID), data.ID)));
            data.Commit();
        }

        /// <summary> Removes the described id. </summary>
        public static bool Remove(Guid parent, Guid id)
        {
            return Database.Events.Remove(JsonQuery.And(JsonQuery.Equal(nameof(Event.Parent), parent), JsonQuery.Equal(nameof(Event.ID), id))) > 0;
        }
    }
}
