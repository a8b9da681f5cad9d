/*
 * Carries a single optional Url string, which may stay null.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class WebLinkRequest
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Url { get; set; }
    }
}
