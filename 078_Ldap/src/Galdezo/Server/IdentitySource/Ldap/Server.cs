/*
 * Holds one directory server entry kept in Provider's Config.servers array and serialized with the
 * other settings. Name and Address are required and non-null over REST; every other property falls
 * back to its initializer.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.BLL;

namespace Galdezo.Server.IdentitySource.Ldap
{
    [RestResource]
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Server
    {
        [RestProperty(Required = true, Nullable = false)]
        public string Name { set; get; }

        [RestProperty(Required = true, Nullable = false)]
        public string Address { set; get; }

        /// <summary>
        /// Defaults to 389, the standard plain LDAP port. Setting Secure does not change it.
        /// </summary>
        [RestProperty]
        public ushort Port { set; get; } = 389;

        [RestProperty]
        public bool Secure { set; get; }

        [RestProperty]
        public int Priority { set; get; }

        [RestProperty]
        public int PageSize { set; get; } = 1000;

        [RestProperty]
        public int ConnectionTimeout { set; get; } = 15;

        [RestProperty]
        public int SearchTimeout { set; get; } = 15;
    }
}
