/*
 * Describes a server record owned by Parent, with its name, FQDN, version, Rpc value and last
 * contact time, stored under a unique Parent and ID pair.
 */
using System;
using Galdezo.DAL;
using Galdezo.Json;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Server : DataObject<Guid>
    {
        public Guid Parent { get; set; }

        public String Name { get; set; }

        public String FQDN { get; set; }

        public String Version { get; set; }

        public String Rpc { get; set; }

        public DateTime ContactedAt { get; set; }

        /// <summary>
        /// Creates a New record with a fresh ID; the ID constructor below wraps a known ID as
        /// ReadOnly.
        /// </summary>
        public Server() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        public Server(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
