/*
 * User records with a username, display name, enabled flag and password bytes live in
 * Database.UserTable and are reached through the static Users methods. Lookups go by ID, by
 * username, or by username together with password bytes. Add and Modify write and then call
 * Commit, and Remove deletes by ID. The read paths build their results with InstanceSelf using the
 * chosen CacheAccess.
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
    public class User : DataObject<Guid>
    {
        public String Username { get; set; }
        public bool Enabled { get; set; }
        public String DisplayName { get; set; }
        public byte[] Password { get; set; }
        public User() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        public User(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }

    public static class Users
    {
        public static void Add(User data)
        {
            if (!Database.UserTable.Insert(data))
                throw new DalDuplicateException();

            data.Commit();
        }
        public static User Authenticate(String username, byte[] hash, CacheAccess access = CacheAccess.Default)
        {
            // Matches a row whose Username equals username and whose stored Password bytes equal
            // hash, so the caller must produce hash the same way the stored bytes were made.
            // Unlike the other reads, it takes no CacheBehavior and skips CacheScope.Process. The
            // ?. operator gives null when nothing matches.
            return Database.UserTable.FirstOrDefault(JsonQuery.And(JsonQuery.Equal("Username", username), JsonQuery.Equal("Password", hash)))?.InstanceSelf<User>(access);
        }
        public static User Get(Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            var result = Database.UserTable.FirstOrDefault(JsonQuery.Equal("ID", id));
            if (result == null)
            {
                return null;
            }
            else return result.InstanceSelf<User>(access);
        }
        public static User Get(String username, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);
            // If several rows share a username, only the first match is returned.
            var result = Database.UserTable.FirstOrDefault(JsonQuery.Equal("Username", username));
            if (result == null)
            {
                return null;
            }
            else return result.InstanceSelf<User>(access);
        }
        public static IEnumerable<User> List(CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior, ref access);

            // Query with no filter walks every user. The sequence is lazy, so CacheScope.Process
            // runs on the first enumeration.
            foreach (var o in Database.UserTable.Query())
            {
                yield return o.InstanceSelf<User>(access);
            }
        }
        public static void Modify(User data)
        {
            Database.UserTable.Update(data, JsonQuery.Equal("ID", data.ID));

            data.Commit();
        }
        public static bool Remove(Guid id)
        {
            // Returns true when a row with that ID was removed.
            return Database.UserTable.Remove(JsonQuery.Equal("ID", id)) > 0;
        }
    }
}
