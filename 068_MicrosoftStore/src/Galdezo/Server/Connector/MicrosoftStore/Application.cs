using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore
{
    /// <summary>
    /// base properties.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public abstract class AppBase
    {
        /// <summary>
        /// Application package identifier.
        /// </summary>
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Application name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Application version id.
        /// </summary>
        public string VersionId
        {
            get;
            set;
        }

        /// <summary>
        /// Application type.
        /// </summary>
        public string TypeTag
        {
            get;
            set;
        }

        /// <summary>
        /// Application icon.
        /// </summary>
        public string IconUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Application publisher identifier.
        /// </summary>
        public string Publisher
        {
            get;
            set;
        }

        /// <summary>
        /// Application average ratings.
        /// </summary>
        public string AverageRating
        {
            get;
            set;
        }

        /// <summary>
        /// Application ratings count.
        /// </summary>
        public string RatingsCount
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Application search result.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class AppSearchResult : AppBase
    {
        /// <summary>
        /// Application search rank.
        /// </summary>
        public int SearchRank
        {
            get;
            set;
        }
    }
}
