/*
 * Maps an ACME authorization: the identifier being authorized, its status and optional expiry, a
 * wildcard flag and the challenges offered for it.
 */
using System;

using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class AuthorizationChallengeResponse
    {
        [JsonProperty]
        public OrderIdentifier          identifier;

        [JsonProperty]
        public string                   status;

        [JsonProperty]
        public DateTime?                expires;

        [JsonProperty]
        public bool                     wildcard;

        [JsonProperty]
        public AuthorizationChallenge[] challenges;
    }
}
