/*
 * Platform details of an inventory record as exchanged in JSON.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Inventory
{
   [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Platform
    {
        /// <summary>
        /// ID is read from and written to the JSON key "platform", not "id".
        /// </summary>
        [JsonProperty(Name = "platform")]
        public string ID { get; set; }
        /// <summary>
        /// Type is kept as a plain integer, and no enum mapping is applied here.
        /// </summary>
        [JsonProperty(Name = "type")]
        public int Type { get; set; }
        [JsonProperty(Name = "name")]
        public string Name { get; set; }
        [JsonProperty(Name = "arch")]
        public string Architecture { get; set; }
        [JsonProperty(Name = "version")]
        public string Version { get; set; }
        [JsonProperty(Name = "language")]
        public string Language { get; set; }
    }
}
