/*
 * Returns an authorization URL. sessionId has no JsonProperty, so opt-in serialization leaves it
 * out of the JSON.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Server.Auth
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class AuthorizeResponse
    {
        [JsonProperty]
        public string url;

        internal Guid sessionId;
    }
}
