/*
 * Defines a zone as a Guid-keyed DataObject with a URI, device, secret, update time and
 * agent-authentication flag. It also holds lists of variables, contexts, credentials, settings and
 * triggers, plus a key set, all marked IgnoreCondition.Always. Zones provides insert, cached
 * listing, and update and delete by ID against Database.Zones. Add and Modify call Commit only
 * after the database call returns.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Json.Db;
using Galdezo.Jwt;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL;

[JsonObject(MemberSerialization.OptOut)]
public sealed class Zone : DataObject<Guid>
{
    /// <summary>
    /// The parameterless constructor gives state New with a fresh SequentialGuid; the id overload
    /// gives ReadOnly with the given id.
    /// </summary>
    public Zone() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
    public Zone(Guid id) : base(DataObjectState.ReadOnly, id) { }

    public String Uri { get; set; }
    public Guid Device { get; set; }
    public Byte[] Secret { get; set; }
    public DateTime UpdatedAt { get; set; }
    public Boolean AgentAuthenticated { get; set; }

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Variable> Variables { get; private set; } = new(16);

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Context> Contexts { get; private set; } = new(16);

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Credential> Credentials { get; private set; } = new(16);

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Setting> Settings { get; private set; } = new(64);

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public List<Trigger> Triggers { get; private set; } = new(16);

    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public JsonWebKeySet KeySet { get; set; } = new();
}

public static class Zones
{
    public static void Add(Zone data)
    {
        Database.Zones.Insert(data);
        data.Commit();
    }
    public static IEnumerable<Zone> List(CacheBehavior behavior, CacheAccess access)
    {
        CacheScope.Process(ref behavior, ref access);
        // Query() without a filter yields every zone, and the Process call above runs only once
        // enumeration starts.
        foreach (Zone item in Database.Zones.Query())
            yield return item.InstanceSelf<Zone>(access);
    }
    public static void Modify(Zone data)
    {
        Database.Zones.Update(data, JsonQuery.Equal(StringTable.Get("", 60245), data.ID));
        data.Commit();
    }
    public static Boolean Remove(Guid id)
    {
        // True when the delete by ID removed at least one zone.
        return Database.Zones.Remove(JsonQuery.Equal(StringTable.Get("", 60938), id)) > 0;
    }
}
