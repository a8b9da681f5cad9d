/*
 * JSON shape of the agent entry in an inventory record, holding only its version.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Inventory
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Agent
    {
        [JsonProperty(Name = "version")]
        public string Version { get; set; }
    }
}
