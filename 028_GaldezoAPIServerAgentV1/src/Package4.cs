/*
 * Holds only a package's header fields: name, type, entity type, enabled and offline. The second
 * constructor copies exactly these five from a Package3, and PackageUpdate carries the result as
 * its Data.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Package4
    {
        [JsonProperty(Name = "name")]
        public string Name { get; set; }

        [JsonProperty(Name = "type")]
        public string Type { get; set; }

        [JsonProperty(Name = "entityType")]
        public int EntityType { get; set; }

        [JsonProperty(Name = "enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty(Name = "offline", Ignore = IgnoreCondition.WhenEmpty)]
        public bool Offline { get; set; }

        public Package4() { }

        /// <summary>
        /// Throws NullReferenceException if package3 is null; ID, display text, icon, snapshot and
        /// content are left behind.
        /// </summary>
        public Package4(Package3 package3)
        {
            Name = package3.Name;
            Type = package3.Type;
            EntityType = package3.EntityType;
            Enabled = package3.Enabled;
            Offline = package3.Offline;
        }
    }
}
