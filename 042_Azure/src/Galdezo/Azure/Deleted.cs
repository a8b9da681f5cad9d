/*
 * Carries one string, read from or written to the JSON field named reason.
 */
using Galdezo.Json;

namespace Galdezo.Azure
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Deleted
    {
        [JsonProperty(Name = "reason")]
        public string Reason { get; set; }
    }
}
