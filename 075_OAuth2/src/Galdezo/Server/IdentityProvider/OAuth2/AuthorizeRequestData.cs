/*
 * Turns the query string of an OAuth2 authorize request into a JSON-serializable record, rejecting
 * bad input along the way. The parsing constructor reads fields in a fixed order, resolving the
 * client through the given Provider first because the later redirect check needs that client's
 * registered URLs. A missing required field or an unparsable enum value throws a RestException
 * with status 400 that names the field. Optional fields fall back to defaults, and the
 * parameterless constructor leaves every property at its default, with Id empty.
 */
using Galdezo.Generic;
using Galdezo.Json;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using Alg = Galdezo.Server.Authentication;

namespace Galdezo.Server.IdentityProvider.OAuth2
{
    [JsonObject]
    internal class AuthorizeRequestData
    {
        /// <summary>
        /// Stays Guid.Empty unless the parsing constructor ran, which assigns a fresh value.
        /// </summary>
        public Guid Id { get; set; } = Guid.Empty;
        public Guid ClientId { get; set; }
        public Alg.ResponseType ResponseType { get; set; }
        public Alg.ResponseMode ResponseMode { get; set; }
        public Alg.ResponseChannel ResponseChannel { get; set; }
        public String[] Scope { get; set; }
        public String Nonce { get; set; }
        public String State { get; set; }
        public Alg.Prompt Prompt { get; set; }
        public String RedirectUri { get; set; }
        public String CodeChallenge { get; set; }
        public Alg.CodeChallengeMethod CodeChallengeMethod { get; set; }

        public AuthorizeRequestData() { }

        public AuthorizeRequestData(Provider server, NameValueCollection queryString)
        {
            // Each parsed request gets its own new identifier, even if the same query string is
            // parsed twice.
            Id = Guid.NewGuid();

            //validate and get client_id
            if (String.IsNullOrWhiteSpace(queryString["client_id"]))
                throw new RestException(HttpStatusCode.BadRequest, OAuthError.client_id, Messages.OAuth_MissingField, new Dictionary<string, object>() { { "field_name", "client_id" } });
            // A null result means the client_id is not known to the server, and the request is
            // rejected right after.
            Client _client = server.GetClient(queryString["client_id"]);
            if (_client == null)
                throw new RestException(HttpStatusCode.BadRequest, OAuthError.invalid_client, Messages.OAuth_InvalidClient);
            ClientId = _client.ID;

            //validate and get response_type
            if (String.IsNullOrWhiteSpace(queryString["response_type"]))
                throw new RestException(HttpStatusCode.BadRequest, OAuthError.client_id, Messages.OAuth_MissingField, new Dictionary<string, object>() { { "field_name", "response_type" } });
            try
            {
                // Spaces become commas so that Enum.Parse combines the names into one value; for
                // example "code token" becomes "code,token", and the two members are ORed
                // together. Matching ignores case. Any unknown name makes Enum.Parse throw, and
                // that exception is replaced by the RestException below.
                ResponseType = (Alg.ResponseType)Enum.Parse(typeof(Alg.ResponseType), queryString["response_type"].Replace(' ', ','), true);
            }
            catch
            {
                throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "response_type" } });
            }

            //validate and get response_mode
            if (String.IsNullOrWhiteSpace(queryString["response_mode"]))
            {
                // Fragment is chosen only when the parsed type equals Token exactly; a combined
                // value such as "code token" differs from Token and so falls through to Query.
                if (ResponseType == Alg.ResponseType.Token) ResponseMode = Alg.ResponseMode.Fragment;
                else ResponseMode = Alg.ResponseMode.Query;
            }
            else
            {
                try
                {
                    ResponseMode = (Alg.ResponseMode)Enum.Parse(typeof(Alg.ResponseMode), queryString["response_mode"], true);
                }
                catch
                {
                    throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "response_mode" } });
                }
            }

            //validate and get response_channel
            if (!String.IsNullOrWhiteSpace(queryString["response_channel"]))
            {
                try
                {
                    ResponseChannel = (Alg.ResponseChannel)Enum.Parse(typeof(Alg.ResponseChannel), queryString["response_channel"], true);
                }
                catch
                {
                    throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "response_channel" } });
                }
            }else
            {
                // With no response_channel given, Redirect is used, which makes redirect_uri
                // mandatory in the switch below.
                ResponseChannel = Alg.ResponseChannel.Redirect;
            }

            //validate and get scope
            if (String.IsNullOrWhiteSpace(queryString["scope"]))
                throw new RestException(HttpStatusCode.BadRequest, OAuthError.client_id, Messages.OAuth_MissingField, new Dictionary<string, object>() { { "field_name", "scope" } });
            // Splitting on single spaces keeps empty entries, so "openid  profile" with two spaces
            // yields three elements, one of them empty.
            Scope = queryString["scope"].Split(' ');

            // Copied unchanged and may be null; no check is made on state.
            State = queryString["state"];

            //validate and get prompt
            if (String.IsNullOrWhiteSpace(queryString["prompt"]))
            {
                // An absent or blank prompt falls back to Default rather than being rejected.
                Prompt = Alg.Prompt.Default;
            }
            else
            {
                try
                {
                    Prompt = (Alg.Prompt)Enum.Parse(typeof(Alg.Prompt), queryString["prompt"], true);
                }
                catch
                {
                    throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "prompt" } });
                }
            }

            // The channel decides how redirect_uri is treated: Redirect requires one that is
            // registered for the client, and JsOpener forbids it. Any other channel value leaves
            // RedirectUri unassigned.
            switch(ResponseChannel)
            {
                case Alg.ResponseChannel.Redirect:
                    //validate and get redirect_uri
                    if (String.IsNullOrWhiteSpace(queryString["redirect_uri"]))
                        throw new RestException(HttpStatusCode.BadRequest, OAuthError.client_id, Messages.OAuth_MissingField, new Dictionary<string, object>() { { "field_name", "redirect_uri" } });
                    RedirectUri = queryString["redirect_uri"];
                    //check redirect uri
                    bool _uriResult = false;
                    foreach (String _uri in _client.RedirectUrls)
                    {
                        // The whole string must equal one registered URL, ignoring case; the first
                        // match ends the loop, and no match leads to the exception after the loop.
                        if (RedirectUri.Equals(_uri, StringComparison.OrdinalIgnoreCase))
                        {
                            _uriResult = true;
                            break;
                        }
                    }
                    if (!_uriResult)
                        throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "redirect_uri" } });
                    break;
                case Alg.ResponseChannel.JsOpener:
                    if (!String.IsNullOrWhiteSpace(queryString["redirect_uri"]))
                        throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "redirect_uri" } });
                    // Set explicitly so that a JsOpener request never carries a redirect target.
                    RedirectUri = null;
                    break;
            }

            //get code_challenge
            CodeChallenge = queryString["code_challenge"];

            //validate and get code_challenge_method
            if (String.IsNullOrWhiteSpace(queryString["code_challenge_method"]))
            {
                // Plain is chosen whenever no method is given, including when code_challenge
                // itself is absent and CodeChallenge is null.
                CodeChallengeMethod = Alg.CodeChallengeMethod.Plain;
            }else{
                try
                {
                    // Parsed case-insensitively like the other enums, so "S256" and "s256" would
                    // give the same member if such a name exists.
                    CodeChallengeMethod = (Alg.CodeChallengeMethod)Enum.Parse(typeof(Alg.CodeChallengeMethod), queryString["code_challenge_method"], true);
                }catch
                {
                    throw new RestException(HttpStatusCode.BadRequest, OAuthError.response_type, Messages.OAuth_InvalidValue, new Dictionary<string, object>() { { "field_name", "code_challenge_method" } });
                }
            }
        }
    }
}
