using System;

namespace Galdezo.OAuth2
{
    public sealed partial class OAuth2Client
    {
        /// <summary>
        /// Names of extra request parameters (RFC 6749, OpenID Connect Core, RFC 8693).
        /// </summary>
        public static class Parameters
        {
            public const String ResponseType = "response_type";
            public const String State = "state";
            public const String Nonce = "nonce";
            public const String Prompt = "prompt";
            public const String LoginHint = "login_hint";
            public const String Resource = "resource";
            public const String RequestedToken = "requested_token_type";
        }

        /// <summary>
        /// Values of "response_type".
        /// </summary>
        public static class ResponseType
        {
            public const String Token = "token";
        }

        /// <summary>
        /// Values of "prompt".
        /// </summary>
        public static class Prompt
        {
            public const String SelectAccount = "select_account";
        }

        /// <summary>
        /// Values of "requested_token_type".
        /// </summary>
        public static class RequestedToken
        {
            public const String AccessToken = "urn:ietf:params:oauth:token-type:access_token";
        }
    }
}
