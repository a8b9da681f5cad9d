using Galdezo.Json;
using System;

namespace Galdezo.Acme
{
    /// <summary>
    /// Acme order identifier
    /// </summary>
    [JsonObject]
    public class AcmeOrderIdentifier
    {
        /// <summary>
        /// The identifier type
        /// </summary>
        [JsonProperty(Name = "type")]
        public string Type { get; internal set; }

        /// <summary>
        /// The identifier value
        /// </summary>
        [JsonProperty(Name = "value")]
        public string Value { get; internal set; }
    }
}
