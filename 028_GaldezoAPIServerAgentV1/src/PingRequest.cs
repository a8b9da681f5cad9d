/*
 * Ping request holding one optional string field under the key "d".
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PingRequest
    {
        [JsonProperty(Name = "d", Ignore = IgnoreCondition.WhenNull)]
        public string Data { get; set; }
    }
}
