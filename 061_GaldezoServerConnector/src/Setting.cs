using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The value chosen for an <see cref="Option"/> when a package is made from a resource.
    /// </summary>
    [RestResource]
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Setting
    {
        /// <summary>
        /// Gets or sets the identifier of the option.
        /// </summary>
        [RestProperty]
        [JsonProperty]
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets whether the option is checked.
        /// </summary>
        [RestProperty]
        [JsonProperty]
        public bool Checked { get; set; }

        /// <summary>
        /// Gets or sets the value of the option.
        /// </summary>
        [RestProperty]
        [JsonProperty]
        public string Value { get; set; }
    }
}
