/*
 * A search hit from the highlighted list whose rating count setter shortens large numbers into
 * text such as "2m" or "15k".
 */
using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore.Api
{
    public sealed class HighlightedSearchResultResponse : SearchResultResponse
    {
        /// <summary>
        /// The JSON key is RatingCount, unlike the inherited property name.
        /// </summary>
        [JsonProperty(Name = "RatingCount")]
        public override string RatingsCount
        {
            get => base.RatingsCount;
            set
            {
                if (long.TryParse(value, out var count))
                { 
                    // Division is in float and floored: 2,500,000 becomes "2m" and 15,900 becomes
                    // "15k". Exactly 1,000,000 falls to the k branch as "1000k". Values of 1000 or
                    // less and non-numeric text pass through unchanged.
                    if (count > 1000000L)
                    {
                        value = System.Math.Floor(count / 1000000.0f) + "m";
                    }
                    else if (count > 1000L)
                    {
                        value = System.Math.Floor(count / 1000.0f) + "k";
                    }
                }
                
                base.RatingsCount = value;
            }
        }
    }
}
