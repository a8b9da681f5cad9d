/*
 * Builds an authorization request from the query string and credentials of an incoming HTTP
 * request, and throws an OAuth2 exception as soon as a check fails. The constructor first resolves
 * and validates the client through the provider, because the scope filter, the redirect URI list
 * and the PKCE policy all come from that client. Response type is parsed before response mode,
 * since the default and allowed modes depend on it. The code challenge method is settled before
 * the PKCE policy checks read it.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Specialized;
using System.Net;

using Galdezo.Server.BLL;

using Galdezo.Logger;
using Galdezo.WebServer;
using Galdezo.OAuth2;
using Galdezo.Json;

namespace Galdezo.Server.IdentityProvider.OAuth2
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    class AuthorizeRequest
    {
        /// <summary>
        /// Stays empty when built by the parameterless constructor; the parsing constructor gives
        /// each request a fresh random id.
        /// </summary>
        public Guid Id { get; set; } = Guid.Empty;

        public Guid ClientId { get; set; }
        public bool ClientVerified { get; set; }
        public ResponseType ResponseType { get; set; }
        public ResponseMode ResponseMode { get; set; }
        public string[] Scope { get; set; }
        public string Nonce { get; set; }
        public string State { get; set; }
        public Prompt Prompt { get; set; }
        public string RedirectUri { get; set; }
        public string CodeChallenge { get; set; }
        public CodeChallengeMethod CodeChallengeMethod { get; set; }

        public AuthorizeRequest() { }
        public AuthorizeRequest(Provider server, HttpContext httpContext)
        {
            NameValueCollection query = httpContext.Request.QueryString;
            Id = Guid.NewGuid();

            // client id

            string id;
            string secret;

            // Credentials from an HTTP Basic identity take precedence over client_id and
            // client_secret in the query, and a blank Basic password is passed on as null.
            if (!String.IsNullOrWhiteSpace(httpContext.Identity?.Name) && httpContext.Identity is HttpListenerBasicIdentity basic)
            {
                id = httpContext.Identity.Name;
                secret = String.IsNullOrWhiteSpace(basic.Password) ? null : basic.Password;
            }
            else if (!String.IsNullOrWhiteSpace(query["client_id"]))
            {
                id = query["client_id"];
                secret = query["client_secret"];
            }
            else
            {
                throw new OAuth2MissingParameterException("client_id");
            }
            // The provider decides both whether the id names a client and whether the secret
            // verified it; a null result ends the request, while an unverified client may still
            // continue.
            Client client = server.ValidateClient(id, secret, out bool verified);
            if (client == null)
            {
                throw new OAuth2InvalidRequestException("Unknown client");
            }
            ClientId = client.ID;
            ClientVerified = verified;

            // response type

            if (String.IsNullOrWhiteSpace(query["response_type"]))
            {
                throw new OAuth2MissingParameterException("response_type");
            }
            else if (Enum.TryParse(query["response_type"], true, out ResponseType responseType))
            {
                ResponseType = responseType;
            }
            else
            {
                throw new OAuth2InvalidRequestException("Invalid response type");
            }

            // response mode

            if (String.IsNullOrWhiteSpace(query["response_mode"]))
            {
                // ResponseType is tested flag by flag, so any type that includes token or IdToken
                // defaults to fragment delivery, and every other type defaults to Query.
                if (ResponseType.HasFlag(ResponseType.token) || ResponseType.HasFlag(ResponseType.IdToken))
                {
                    ResponseMode = ResponseMode.Fragment;
                }
                else
                { 
                    ResponseMode = ResponseMode.Query;
                }
            }
            else
            {
                if (Enum.TryParse(query["response_mode"], true, out ResponseMode responseMode))
                {
                    ResponseMode = responseMode;
                }
                else
                {
                    throw new OAuth2InvalidRequestException("Invalid response mode");
                }

                // An explicit mode is still checked: Query is refused whenever the type would
                // return a token or ID token, and other modes pass.
                if (ResponseType.HasFlag(ResponseType.token) || ResponseType.HasFlag(ResponseType.IdToken))
                {
                    if (ResponseMode == ResponseMode.Query)
                    {
                        throw new OAuth2InvalidRequestException("Invalid response mode");
                    }
                }
            }

            // scopes

            Scope = client.ParseRequestedScope(query["scope"]);

            // state

            State = query["state"];


            // nonce

            if(!String.IsNullOrEmpty(query["nonce"]))
            {
                Nonce = query["nonce"];
            }

            // prompt

            if (String.IsNullOrWhiteSpace(query["prompt"]))
            {
                // With no prompt given, Consent is the default.
                Prompt = Prompt.Consent;
            }
            else if (Enum.TryParse(query["prompt"], true, out Prompt prompt))
            {
                Prompt = prompt;
            }
            else
            {
                throw new OAuth2InvalidRequestException("Invalid prompt");
            }
            
            // redirect uri

            if (String.IsNullOrWhiteSpace(query["redirect_uri"]))
            {
                throw new OAuth2MissingParameterException("redirect_uri");
            }
            RedirectUri = query["redirect_uri"];
            bool matched = false;
            // The redirect URI must equal one registered for the client, compared ignoring case
            // but otherwise exactly, with no prefix or pattern match.
            foreach (string uri in client.RedirectUrls)
            {
                if (RedirectUri.Equals(uri, StringComparison.OrdinalIgnoreCase))
                {
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                throw new OAuth2InvalidRequestException("Invalid redirect URI");
            }

            // code challenge

            CodeChallenge = query["code_challenge"];
            // A blank method defaults to Plain, so a challenge sent without a method is treated as
            // plain.
            if (String.IsNullOrWhiteSpace(query["code_challenge_method"]))
            {
                CodeChallengeMethod = CodeChallengeMethod.Plain;
            }
            else if (Enum.TryParse(query["code_challenge_method"], true, out CodeChallengeMethod codeChallengeMethod))
            {
                CodeChallengeMethod = codeChallengeMethod;
            }
            else
            {
                throw new OAuth2InvalidRequestException("Invalid code challenge method");
            }

            // pkce

            if (String.IsNullOrWhiteSpace(CodeChallenge))
            {
                if (client.RequirePkce == Client.PkceRequirement.Always || client.RequirePkce == Client.PkceRequirement.AlwaysHashed || (!ClientVerified && (client.RequirePkce == Client.PkceRequirement.NoSecret || client.RequirePkce == Client.PkceRequirement.NoSecretHashed)))
                {
                    throw new OAuth2InvalidRequestException("PKCE is required");
                }
            }

            if (!String.IsNullOrWhiteSpace(CodeChallenge) && CodeChallengeMethod == CodeChallengeMethod.Plain && (client.RequirePkce == Client.PkceRequirement.AlwaysHashed || (!ClientVerified && client.RequirePkce == Client.PkceRequirement.NoSecretHashed)))
            {
                throw new OAuth2InvalidRequestException("Hashed PKCE only");
            }
        }
    }
}
