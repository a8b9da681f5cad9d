using Galdezo.Json;
using System;

namespace Galdezo.Acme
{
    /// <summary>
    /// ACME Order Object Protocol Representaion
    /// </summary>
    [JsonObject]
    public class AcmeOrder
    {
        /// <summary>
        /// One-time full URL to process the provided certificate signing request 
        /// </summary>
        [JsonProperty(Name = "finalize")]
        public Uri Finalize { get; internal set; }

        /// <summary>
        /// Authorization Objects required for this order
        /// </summary>
        [JsonProperty(Name = "authorizations")]
        public AcmeAuthorization[] Authorizations { get; internal set; }

        /// <summary>
        /// Hostnames that the order authorizations apply to.
        /// </summary>
        [JsonProperty(Name = "identifiers")]
        public AcmeOrderIdentifier[] Identifiers { get; internal set; }
    }

}
