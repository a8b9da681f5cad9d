using System.Collections.Generic;

namespace Galdezo.JSON.DB
{
    /// <summary>
    /// The serialize data-set describing a collection of JSON objects and the collection name.
    /// </summary>
    [JsonObjectAttribute(MemberSerialization = MemberSerialization.OptIn)]
    internal class JsonCollectionData
    {
        /// <summary>
        /// The name of the collection.
        /// </summary>
        [JsonPropertyAttribute(Name = "n", Required = true)]
        internal string name;

        /// <summary>
        /// The object values within the collection.
        /// </summary>
        [JsonPropertyAttribute(Name = "e", Required = true)]
        internal List<JsonDataObject> entries;
    }
}
