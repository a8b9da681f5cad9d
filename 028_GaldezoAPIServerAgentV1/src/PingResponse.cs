/*
 * Ping response mirroring PingRequest: one optional string under the same key "d".
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PingResponse
    {
        [JsonProperty(Name = "d", Ignore = IgnoreCondition.WhenNull)]
        public string Data { get; set; }
    }
}
