using System.Collections.Generic;

namespace Galdezo.JSON.DB
{
    /// <summary>
    /// The serialized table of contents for a JSON database.
    /// </summary>
    [JsonObjectAttribute(MemberSerialization = MemberSerialization.OptIn)]
    internal class JsonDatabaseData
    {
        /// <summary>
        /// The format version of the database structure.
        /// </summary>
        [JsonPropertyAttribute(Name = "v", Required = true)]
        internal int version;

        /// <summary>
        /// The structure of the database collections and all objects contained within.
        /// </summary>
        [JsonPropertyAttribute(Name = "c", Required = true)]
        internal List<JsonCollectionData> collections = new List<JsonCollectionData>();
    }
}
