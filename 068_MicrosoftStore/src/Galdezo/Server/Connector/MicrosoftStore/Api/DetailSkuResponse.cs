/*
 * One SKU entry of a detail payload; FulfillmentData holds a JSON document in string form.
 */
using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore.Api
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class DetailSkuResponse
    {
        public string SkuType { get; set; }
        public string SkuId { get; set; }
        public string FulfillmentData { get; set; }
    }
}
