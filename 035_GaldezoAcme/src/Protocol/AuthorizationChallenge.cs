/*
 * Describes one challenge inside an ACME authorization: its type, its status, the URL to respond
 * at, the token to prove and any error.
 */
using System;

using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class AuthorizationChallenge
    {
        [JsonProperty]
        public string           type;

        [JsonProperty]
        public string           status;

        [JsonProperty]
        public Uri              url;

        [JsonProperty]
        public string           token;

        [JsonProperty]
        public Error            error;
    }
}
