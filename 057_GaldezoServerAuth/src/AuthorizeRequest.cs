/*
 * Holds the parameters of an authorization request as read from JSON. Under opt-in serialization
 * only fields tagged with JsonProperty take part, and every field here carries
 * IgnoreCondition.WhenWriting.
 */
using Galdezo.Json;

namespace Galdezo.Server.Auth
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class AuthorizeRequest
    {
        [JsonProperty(Name = "response_type", Ignore = IgnoreCondition.WhenWriting)]
        public string responseType;
        [JsonProperty(Name = "response_mode", Ignore = IgnoreCondition.WhenWriting)]
        public string responseMode;
        [JsonProperty(Name = "client_id", Ignore = IgnoreCondition.WhenWriting)]
        public string clientId;
        [JsonProperty(Name = "state", Ignore = IgnoreCondition.WhenWriting)]
        public string state;
        [JsonProperty(Name = "scope", Ignore = IgnoreCondition.WhenWriting)]
        public string scope;
        [JsonProperty(Name = "nonce", Ignore = IgnoreCondition.WhenWriting)]
        public string nonce;
        [JsonProperty(Name = "redirect_uri", Ignore = IgnoreCondition.WhenWriting)]
        public string redirectUri;
        [JsonProperty(Name = "source_uri", Ignore = IgnoreCondition.WhenWriting)]
        public string sourceUri;
        /// <summary>
        /// Unlike the other fields, prompt gives no explicit Name in its JsonProperty.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public string prompt;

        /// <summary>
        /// The PKCE code challenge, paired with the method named in codeChallengeMethod.
        /// </summary>
        [JsonProperty(Name = "code_challenge", Ignore = IgnoreCondition.WhenWriting)]
        public string codeChallenge;

        [JsonProperty(Name = "code_challenge_method", Ignore = IgnoreCondition.WhenWriting)]
        public string codeChallengeMethod;
    }
}
