/*
 * Data shapes for one page of search results. SearchResponse wraps a payload holding highlighted
 * and ordinary hits plus NextUri, the relative link to the next page, which SearchApps follows
 * until it is empty. SearchResultResponse is the per-hit shape, and its virtual RatingsCount lets
 * the highlighted subclass reformat the count.
 */
using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore.Api
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class SearchPayloadResponse
    {
        public HighlightedSearchResultResponse[] HighlightedResults { get; set; }
        public SearchResultResponse[] SearchResults { get; set; }
        public string NextUri { get; set; }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class SearchResponse
    {
        public SearchPayloadResponse Payload { get; set; }
    }
    
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class SearchResultResponse
    {
        public string ProductId { get; set; }
        public string Title { get; set; }
        public InstallerResponse Installer { get; set; }
        public ImageResponse[] Images { get; set; }
        public string[] ContentIds { get; set; }
        public string TypeTag { get; set; }
        
        public string PublisherName { get; set; }
        
        public string AverageRating { get; set; }
        
        public virtual string RatingsCount { get; set; }
    }
}
