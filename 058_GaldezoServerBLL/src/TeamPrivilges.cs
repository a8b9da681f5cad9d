/*
 * Extension methods that convert between `TeamPrivilege` values and the IDs of policies in the
 * system database. Each enum value indexes a policy name in `strings`. `GetID` scans the system
 * policy list for that name and throws if none matches. `GetTeamPrivilege` goes the other way.
 */
using System;
using Galdezo.DAL;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    internal static class TeamPrivilges
    {
        private static readonly string[] strings = new string[] { "Users", "Administrators", "Mobile", "Packagers", "PackageEditors" };

        public static Guid GetID(this TeamPrivilege privilege)
        {
            foreach (var policy in DAL.Policies.List(Database.System.ID, new Guid[] { Database.System.ID }, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Default))
                if (policy.Name.Equals(strings[(int)privilege]))
                    return policy.ID;
            throw new ArgumentException("The privilege does not exist. Did you forget to call Galdezo.BLL.Common.Register()?", privilege.ToString());
        }

        public static TeamPrivilege GetTeamPrivilege(this Guid id)
        {
            var policy = DAL.Policies.Get(Database.System.ID, new Guid[] { Database.System.ID }, id, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Default);
            if (policy != null)
                for (int i = 0; i < strings.Length; i++)
                    if (strings[i].Equals(policy.Name))
                        return (TeamPrivilege)i;
            // An unknown ID, or a policy whose name is not in `strings`, falls back to `User`
            // rather than failing.
            return TeamPrivilege.User;
        }
    }
}
