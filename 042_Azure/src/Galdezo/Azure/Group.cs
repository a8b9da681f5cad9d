/*
 * Maps a directory group's JSON fields (description, display name, security flag and an "@removed"
 * marker) onto properties, and inherits ID from DirectoryObject.
 */
using Galdezo.Json;

namespace Galdezo.Azure
{

    [JsonObject(MemberSerialization.OptIn)]
    public class Group : DirectoryObject
    {

        [JsonProperty(Name = "description")]
        public string Description
        {
            get; set;
        }

        [JsonProperty(Name = "displayName")]
        public string DisplayName
        {
            get; set;
        }

        [JsonProperty(Name = "securityEnabled")]
        public bool SecurityEnabled
        {
            get; set;
        }

        /// <summary>
        /// The setter is internal, so code outside this assembly can read this value but cannot
        /// assign it.
        /// </summary>
        [JsonProperty(Name = "@removed")]
        public Removed Removed
        {
            get; internal set;
        }

    }

}
