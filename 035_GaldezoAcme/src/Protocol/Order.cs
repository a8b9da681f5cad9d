/*
 * Maps an ACME order: its status, optional expiry and validity window, the requested identifiers,
 * any error, the authorization URLs to satisfy, the finalize URL that takes the CSR and the
 * certificate URL once one is issued.
 */
using System;

using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class Order
    {
        [JsonProperty]
        public string               status;

        /// <summary>
        /// This and the other DateTime? fields are nullable, so an absent timestamp can stay null.
        /// </summary>
        [JsonProperty]
        public DateTime?            expires;

        [JsonProperty]
        public OrderIdentifier[]    identifiers;

        [JsonProperty]
        public DateTime?            notBefore;

        [JsonProperty]
        public DateTime?            notAfter;

        [JsonProperty]
        public Error                error;

        [JsonProperty]
        public Uri[]                authorizations;

        [JsonProperty]
        public Uri                  finalize;

        [JsonProperty]
        public Uri                  certificate;
    }
}
