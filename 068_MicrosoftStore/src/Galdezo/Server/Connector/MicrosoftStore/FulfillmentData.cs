/*
 * Serializable JSON model holding one settable WuCategoryId string value.
 */
namespace Galdezo.Server.Connector.MicrosoftStore
{
    [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
    public sealed class FulfillmentData
    {
        public string WuCategoryId { get; set; }
    }
}
