/*
 * Holds a context's identifier and name as a plain JSON-serialized object.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Context
    {
        public Context()
	    {
	    }

        public Guid ID { get; set; }
        public string Name { get; set; }
    }
}
