/*
 * Models an ACME account as mapped by Galdezo.Json, with termsOfServiceAgreed and contacts as the
 * fields a client fills in.
 */
using System;

using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class Account
    {
        [JsonProperty]
        public bool termsOfServiceAgreed;

        [JsonProperty]
        public string[]             contacts;

        /// <summary>
        /// This field and the four after it carry IgnoreCondition.Always, unlike the two fields
        /// above.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public string               status;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public string               id;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public DateTime?            createdAt;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public string               initialIp;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public Uri                  orders;
    }
}
