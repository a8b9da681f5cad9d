/*
 * Holds the fields of a credential as a JSON-serialized object with no behavior: an identifier, a
 * name, a numeric type, user name options, a password and a state byte.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Credential
    {
        public Credential()
	    {
	    }

        public Guid ID { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool RequireUserName { get; set; }
        public string UserName { get; set; }
        public string CustomUserName { get; set; }
        public string Password { get; set; }
        public byte State { get; set; }
    }
}
