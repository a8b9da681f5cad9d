/*
 * Static data access for Workspace records in Database.Workspaces. Writes go straight to the store
 * and then call Commit on the object. Reads filter by parent and return instances shaped by the
 * cache access mode.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json.Db;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL;

public static class Workspaces
{
    public static void Add(Workspace data)
    {
        Database.Workspaces.Insert(data);
        // Commit runs only after Insert returns, so it is not reached if the insert throws.
        data.Commit();
    }
    public static IEnumerable<Workspace> List(Guid parent, CacheBehavior behavior, CacheAccess access)
    {
        // Because List is an iterator, this line runs when enumeration starts, not when List is
        // called.
        CacheScope.Process(ref behavior, ref access);
        foreach (Workspace item in Database.Workspaces.Query(JsonQuery.Equal(StringTable.Get("", 57485), parent)))
            yield return item.InstanceSelf<Workspace>(access);
    }
    public static void Modify(Workspace data)
    {
        // The filter pairs the Parent value with UserName, the same pair of fields that Remove
        // matches on.
        Database.Workspaces.Update(data, JsonQuery.And(JsonQuery.Equal(StringTable.Get("", 58478), data.Parent), JsonQuery.Equal(StringTable.Get("", 57784), data.UserName)));
        data.Commit();
    }
    public static Boolean Remove(Guid parent, String username)
    {
        // Returns true when at least one record matched and was removed; no match gives false.
        return Database.Workspaces.Remove(JsonQuery.And(JsonQuery.Equal(StringTable.Get("", 61574), parent), JsonQuery.Equal(StringTable.Get("", 59923), username))) > 0;
    }
}
