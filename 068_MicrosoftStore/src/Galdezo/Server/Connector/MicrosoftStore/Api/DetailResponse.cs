/*
 * Data shapes for the app detail JSON response. DetailResponse wraps a DetailPayloadResponse,
 * which StoreClient.GetAppDetail copies into an AppDetailed.
 */
using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore.Api
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class DetailPayloadResponse
    {
        /// <summary>
        /// GetAppDetail reads only the first SKU, and its FulfillmentData string is parsed again as
        /// JSON.
        /// </summary>
        public DetailSkuResponse[] Skus { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string AppWebsiteUrl { get; set; }
        public string[] PackageFamilyNames { get; set; }
        public InstallerResponse Installer { get; set; }
        public ImageResponse[] Images { get; set; }
        public string[] ContentIds { get; set; }
        public string PublisherName { get; set; }
        /// <summary>
        /// Rating figures stay as strings and are copied through unchanged.
        /// </summary>
        public string AverageRating { get; set; }

        public string RatingCount { get; set; }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class DetailResponse
    {
        public DetailPayloadResponse Payload { get; set; }
    }
}
