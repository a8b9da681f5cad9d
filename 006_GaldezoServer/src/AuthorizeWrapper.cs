/*
 * Defines the JSON shapes of an authorization exchange: a request holding OAuth 2.0 / OpenID
 * Connect authorize parameters under their wire names, and a response holding a URL plus a session
 * identifier.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Server
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class AuthorizeRequest {
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "response_type")]
        public string responseType;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "client_id")]
        public string clientId;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "state")]
        public string state;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "scope")]
        public string scope;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "nonce")]
        public string nonce;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "redirect_uri")]
        public string redirectUri;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class AuthorizeResponse {
        [JsonProperty()]
        public string url;
        /// <summary>
        /// Unlike url, sessionId has no JsonProperty attribute, so it is not among the opted-in
        /// serialized members.
        /// </summary>
        internal Guid sessionId;
    }
}
