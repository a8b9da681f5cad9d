/*
 * Carries the resulting link in WebLinkUrl, a single optional string.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class WebLinkResponse
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string WebLinkUrl { get; set; }
    }
}
