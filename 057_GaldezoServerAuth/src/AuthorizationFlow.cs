/*
 * Builds the redirect URLs for an OAuth2-style authorize endpoint: one for a successful
 * authorization, one that sends the user to a second authentication step, and one that reports an
 * error. BuildAuthorizeResponse is the main path. It checks the user, creates a workspace, and
 * creates or upgrades a session. It then runs the identity source's authenticator and either hands
 * off to BuildAuthenticationRedirect or appends tokens to the client's redirect URI. The scope
 * string is parsed once by ParseScopes, and the result feeds both ParseEnvironmentType and the
 * id-token decision. Five GUIDs and a token lifetime are fixed once in the static constructor and
 * exposed read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using HttpContext = Galdezo.WebServer.HttpContext;


namespace Galdezo.Server.Auth
{
    static class AuthorizationFlow
    {
        /// <summary>
        /// Set only in the static constructor. If any GUID text fails to parse, the type
        /// initializer throws, and every later use of the class fails with
        /// TypeInitializationException.
        /// </summary>
        static readonly Guid baseGuid;
        static readonly Guid secondGuid;
        static readonly Guid thirdGuid;
        static readonly Guid fourthGuid;
        static readonly Guid fifthGuid;
        /// <summary>
        /// Holds the five GUIDs above. Equal values would collapse into one entry, so its count can
        /// be below five.
        /// </summary>
        static readonly HashSet<Guid> knownGuids;
        /// <summary>
        /// 15 * 60 = 900 seconds. It is the lifetime passed for the workspace access token and the
        /// number written after the access token's expiry prefix.
        /// </summary>
        static readonly int tokenLifetimeSeconds;

        internal static Guid BaseGuid => baseGuid;

        internal static Guid SecondGuid => secondGuid;

        internal static Guid ThirdGuid => thirdGuid;

        internal static Guid FourthGuid => fourthGuid;

        internal static Guid FifthGuid => fifthGuid;

        internal static HashSet<Guid> KnownGuids => knownGuids;

        internal static int TokenLifetimeSeconds => tokenLifetimeSeconds;
        /// <summary>
        /// Builds the URL that sends the user to a second authentication step. The user, the
        /// authenticator state and the whole serialized request are packed into an authentication
        /// token, so the flow can resume from that token later.
        /// </summary>
        internal static AuthorizeResponse BuildAuthenticationRedirect(AuthorizeRequest request, Zone zone, User user, string authenticatorState, Authenticator authenticator)
        {
            StringBuilder url = new StringBuilder(128);
            // The URL always starts with these two decoded pieces, before any parameter is added.
            url.Append(StringDecoder.DecryptText("NicoleH", 58915)); url.Append(StringDecoder.DecryptText("si", 57936));
            // JsonSerializer.ToString runs on the request even when it is null. Only the appends
            // further down check request for null.
            string token = zone.Tokens.Authentication(authenticator, JsonSerializer.ToString(request), authenticatorState, user, null, 60);
            {
                // The identifier parameter is added only when it holds non-whitespace text.
                // Otherwise the URL goes straight to the token parameter.
                if (!string.IsNullOrWhiteSpace(authenticator.Identifier))
                {
                    url.Append(StringDecoder.DecryptText("si", 61002));
                    url.Append(Uri.EscapeDataString(authenticator.Identifier));
                }
                url.Append(StringDecoder.DecryptText("si", 62659));
                url.Append(Uri.EscapeDataString(token)); url.Append(StringDecoder.DecryptText("si", 59304));
                // Each non-null request field is escaped and appended after its own decoded
                // prefix, in a fixed order: state, clientId, responseType, redirectUri, scope,
                // nonce. Unlike the error redirect, this one never carries responseMode, prompt or
                // sourceUri.
                if (request != null) { if (request.state != null) { url.Append(StringDecoder.DecryptText("Gabrielle", 61365) + Uri.EscapeDataString(request.state)); } if (request.clientId != null) { url.Append(StringDecoder.DecryptText("si", 63137) + Uri.EscapeDataString(request.clientId)); } if (request.responseType != null) { url.Append(StringDecoder.DecryptText("Gabrielle", 58357) + Uri.EscapeDataString(request.responseType)); } if (request.redirectUri != null) { url.Append(StringDecoder.DecryptText("si", 61166) + Uri.EscapeDataString(request.redirectUri)); } if (request.scope != null) { url.Append(StringDecoder.DecryptText("Gabrielle", 60890) + Uri.EscapeDataString(request.scope)); } if (request.nonce != null) { url.Append(StringDecoder.DecryptText("Gabrielle", 60155) + Uri.EscapeDataString(request.nonce)); } }
            }

            return new AuthorizeResponse { url = url.ToString() };
        }
        /// <summary>
        /// Builds the error redirect URL from an exception and whatever request fields are present.
        /// The error code and description come first, then the echoed request parameters.
        /// </summary>
        internal static AuthorizeResponse BuildErrorRedirect(HttpContext context, AuthorizeRequest request, EnvironmentContext environment, Exception exception)
        {
            StringBuilder url = new StringBuilder(128);
            url.Append(StringDecoder.DecryptText("", 58006));
            // The error code defaults to a decoded constant and is replaced only when the
            // exception is an OAuth2Exception. The description has no default and is set on both
            // branches.
            string error = StringDecoder.DecryptText("ashlyE0AruHWXl7", 63624), description;
            if (exception is OAuth2Exception oauthException)
            {
                error = oauthException.Code;
                description = oauthException.Description;
            }
            else
            {
                // A non-OAuth2 exception contributes only its Message. A null exception falls into
                // this branch too, and reading Message on it throws NullReferenceException.
                description = exception.Message;
            }
            {
                url.Append(StringDecoder.DecryptText("Richard", 61753) + Uri.EscapeDataString(error));
                // A null description is left out entirely rather than written as an empty value.
                if (description != null) { url.Append(StringDecoder.DecryptText("Richard", 62030) + Uri.EscapeDataString(description)); }
                if (request != null)
                {
                    if (request.state != null) { url.Append(StringDecoder.DecryptText("", 62720) + Uri.EscapeDataString(request.state)); }
                    if (request.clientId != null) { url.Append(StringDecoder.DecryptText("", 58295) + Uri.EscapeDataString(request.clientId)); }
                    if (request.responseType != null) { url.Append(StringDecoder.DecryptText("", 63694) + Uri.EscapeDataString(request.responseType)); }
                    if (request.responseMode != null) { url.Append(StringDecoder.DecryptText("", 57924) + Uri.EscapeDataString(request.responseMode)); }
                    if (request.redirectUri != null) { url.Append(StringDecoder.DecryptText("", 61664) + Uri.EscapeDataString(request.redirectUri)); }
                    if (request.scope != null) { url.Append(StringDecoder.DecryptText("", 57722) + Uri.EscapeDataString(request.scope)); }
                    if (request.nonce != null) { url.Append(StringDecoder.DecryptText("", 60272) + Uri.EscapeDataString(request.nonce)); }
                    if (request.prompt != null) { url.Append(StringDecoder.DecryptText("", 62760) + Uri.EscapeDataString(request.prompt)); }
                    // sourceUri is echoed whenever it is present. The extra decoded marker after
                    // it is added only when IsTrustedAuthCorsRequest returns true for that URI in
                    // this context and environment.
                    if (request.sourceUri != null)
                    {
                        url.Append(StringDecoder.DecryptText("", 57459) + Uri.EscapeDataString(request.sourceUri));
                        if (BLL.RequestHandler.IsTrustedAuthCorsRequest(context, environment, request.sourceUri))
                        { url.Append(StringDecoder.DecryptText("", 62340)); }
                    }
                }
            }

            return new AuthorizeResponse { url = url.ToString() };
        }
        /// <summary>
        /// Example: "openid  Profile profile" yields {openid, Profile}. The double space gives an
        /// empty entry that is dropped, and the case-insensitive comparer merges the two spellings,
        /// keeping the first. A null scope falls back to a decoded default string.
        /// </summary>
        internal static HashSet<string> ParseScopes(string scope)
        {
            return new HashSet<string>((scope ?? StringDecoder.DecryptText("name", 57766)).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Each scope is tried as an EnvironmentType name, ignoring case, and the last successful
        /// parse wins. HashSet enumeration order is not defined, so with several matching scopes
        /// the winner is not fixed. Enum.TryParse also accepts numeric text such as "2". With no
        /// match, the enum's default value is returned.
        /// </summary>
        internal static EnvironmentType ParseEnvironmentType(HashSet<string> scopes)
        {
            EnvironmentType environmentType = default(EnvironmentType);
            foreach (string scope in scopes) { if (Enum.TryParse(scope, true, out EnvironmentType parsed)) { environmentType = parsed; } }
            return environmentType;
        }
        /// <summary>
        /// The redirectUri argument, when given, replaces the request's redirect URI. Passing
        /// authenticate = false skips the authenticator step entirely.
        /// </summary>
        internal static AuthorizeResponse BuildAuthorizeResponse(HttpContext context, EnvironmentContext environment, AuthorizeRequest request, Zone zone, User user, string redirectUri = null, string identityName = null, string password = null, bool authenticate = true)
        {
            User authenticatedUser = user;
            // With no user passed in, a lookup by identityName is tried and logs a Warning login
            // event if it finds a user. This branch then always throws, whatever the lookup
            // returns.
            if (authenticatedUser == null)
            {
                if (!string.IsNullOrEmpty(identityName))
                { user = zone.IdentitySources.Find(identityName) as User; }
                if (user != null)
                { zone.Events.Add(Database.ServerID, user.ID, EventType.UserLogin, EventStatus.Warning); }
                throw new RestBadRequestException(StringDecoder.DecryptText("Aries", 62107));
            }
            {
                Workspace workspace = zone.Workspaces.Create(user.ID);
                HashSet<string> scopes = ParseScopes(request.scope); Session session = environment?.Session;
                if (session != null)
                {
                    // The environment's session is re-read with CacheBehavior.Fresh so the upgrade
                    // below works on current data. If that read returns null, a new session is
                    // created instead.
                    session = environment.Zone.Sessions.Get(session.ID, CacheBehavior.Fresh, CacheAccess.Read);
                }
                if (session == null)
                {
                    session = zone.Sessions.Create(workspace, user, ParseEnvironmentType(scopes));
                }
                else
                {
                    session.Upgrade(workspace, user, ParseEnvironmentType(scopes));
                }
                // Authorization is checked on a token built from the session as just created or
                // upgraded. A failure logs a Denied event before throwing.
                EnvironmentContextToken contextToken = EnvironmentContextToken.Get(context, session, false);
                if (!zone.Authorized(contextToken))
                {
                    zone.Events.Add(Database.ServerID, user.ID, EventType.UserLogin, EventStatus.Denied);
                    throw new RestAccessDeniedException(StringDecoder.DecryptText("laptop", 62611));
                }
                if (authenticate)
                {
                    IdentitySourceAuthenticator sourceAuthenticator = contextToken.Authenticator; AuthenticatorResult result = AuthenticatorResult.Failed;
                    if (sourceAuthenticator != null)
                    {
                        // The login name passed to the authenticator is built from the source's
                        // prefix, the user's name and the source's suffix through a decoded format
                        // string.
                        string userName = string.Format(StringDecoder.DecryptText("AC-10{:/,> (}! *", 58645), sourceAuthenticator.Prefix, user.Name, sourceAuthenticator.Suffix);
                        Authenticator authenticator = sourceAuthenticator.Authenticator;
                        // A missing or disabled authenticator counts as Accepted, and so does a
                        // missing source authenticator (the else below). Only an enabled
                        // authenticator can stop or redirect the flow.
                        if (authenticator == null || !authenticator.Enabled)
                        {
                            result = AuthenticatorResult.Accepted;
                        }
                        else
                        {
                            string authenticatorState = null;
                            // For OTP the user goes straight to the second-step URL with a null
                            // state, and Authenticate is not called. That return, like the
                            // Challenge return below, happens before session.Commit.
                            if (authenticator.AuthType == AuthenticatorAuthType.OTP)
                            {
                                return BuildAuthenticationRedirect(request, zone, user, authenticatorState, authenticator);
                            }
                            // authenticatorState is passed by ref so a Challenge result can hand
                            // its state on to the second-step URL.
                            result = authenticator.Authenticate(userName, password, ref authenticatorState);
                            if (result == AuthenticatorResult.Challenge)
                            {
                                return BuildAuthenticationRedirect(request, zone, user, authenticatorState, authenticator);
                            }
                        }
                    }
                    else { result = AuthenticatorResult.Accepted; }
                    // Rejected, PasswordRequired and Failed each throw here. Every other result,
                    // such as Accepted, carries on to building the redirect.
                    if (result == AuthenticatorResult.Rejected)
                    {
                        throw new RestBadRequestException(StringDecoder.DecryptText("Aries", 62107));
                    }
                    if (result == AuthenticatorResult.PasswordRequired)
                    {
                        throw new OAuth2Exception(StringDecoder.DecryptText("-4AF6=437@C0", 58008), StringDecoder.DecryptText("0A;8>>3B4352=0B>@ 4>ABC?0 >36@0=5=", 63702));
                    }
                    if (result == AuthenticatorResult.Failed)
                    {
                        throw new RestBadRequestException(StringDecoder.DecryptText("04H2>@4 25@=C;AO =5 C4040AL CAB0=>28BL", 59580));
                    }
                }
                // Uses the argument first, then the request's redirect URI, and throws if both are
                // null.
                string redirect = redirectUri ?? request.redirectUri ?? throw new RestBadRequestException(StringDecoder.DecryptText("$=E@<0FD =5 C3040;>AL =09B8 B0:>9 4><5=", 61604));
                int hashIndex = redirect.IndexOf('#');
                string fragment = string.Empty;
                if (hashIndex != -1)
                {
                    fragment = redirect.Substring(hashIndex);
                    redirect = redirect.Substring(0, hashIndex);
                }
                // An empty redirect skips the IsTrustedAuthCorsRequest check, and the response
                // then begins with a bare '?'.
                if (!string.IsNullOrEmpty(redirect) && !BLL.RequestHandler.IsTrustedAuthCorsRequest(context, environment, redirect))
                { throw new OAuth2UnauthorizedClient(StringDecoder.DecryptText("7@54A B=K9 4><5=", 58426)); }
                StringBuilder response = new StringBuilder(128);
                response.Append(redirect); response.Append(redirect != null && redirect.Contains('?') ? '&' : '?');
                // The response mode is compared with the default ordinal, case-sensitive Equals,
                // unlike the case-insensitive response type checks. A null mode skips this block.
                if (request.responseMode?.Equals(StringDecoder.DecryptText("form_post", 62578)) ?? false)
                {
                    response.Append(StringDecoder.DecryptText("Gabrielle", 62844));
                    // A null sourceUri is written as an empty value. The decoded marker that
                    // follows is appended only when IsTrustedAuthCorsRequest returns true for it.
                    response.Append(Uri.EscapeDataString(request.sourceUri ?? ""));
                    if (BLL.RequestHandler.IsTrustedAuthCorsRequest(context, environment, request.sourceUri))
                    { response.Append(StringDecoder.DecryptText("iZAM8E 0@0<5B@", 61392)); }
                    response.Append('&');
                }
                // When the response type equals this first decoded value, no token is added to the
                // URL. Only the login event, the state and the fragment follow.
                if (!string.Equals(request.responseType, StringDecoder.DecryptText("code", 58642), StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(request.responseType, StringDecoder.DecryptText("token", 58910), StringComparison.OrdinalIgnoreCase) || string.Equals(request.responseType, StringDecoder.DecryptText("id_token", 60751), StringComparison.OrdinalIgnoreCase))
                    {
                        // The workspace access token and the expiry number both use the 900-second
                        // lifetime. The refresh token is tied to the request nonce.
                        response.Append(StringDecoder.DecryptText("PS+JxlJ8SdhM[W", 60536) + Uri.EscapeDataString(zone.Tokens.AccessTokenWorkspace(session, TokenLifetimeSeconds)));
                        response.Append(StringDecoder.DecryptText("Fe7-bGJ._c%k", 60911));
                        response.Append(StringDecoder.DecryptText("DgVqFgRz[o0T", 61511) + Uri.EscapeDataString(zone.Tokens.Refresh(session, request.nonce)));
                        response.Append(StringDecoder.DecryptText("ChKZ'K[V#", 59391) + TokenLifetimeSeconds.ToString());
                        // An id token is added either when it was asked for directly or when the
                        // parsed scopes contain the decoded scope value. The lookup ignores case
                        // because of ParseScopes' comparer.
                        if (string.Equals(request.responseType, StringDecoder.DecryptText("id_token", 60751), StringComparison.OrdinalIgnoreCase) || scopes.Contains(StringDecoder.DecryptText("openid", 61168)))
                        {
                            response.Append(StringDecoder.DecryptText("igc`dhg]m^'^", 57737) + Uri.EscapeDataString(zone.Tokens.IDToken(session, user, request.clientId, request.nonce, 36000)));
                        }
                    }
                    else if (string.Equals(request.responseType, StringDecoder.DecryptText("token_code", 62946), StringComparison.OrdinalIgnoreCase))
                    {
                        // The code is bound to the nonce and the PKCE challenge and method from
                        // the request, with 60 passed as its final argument.
                        response.Append(StringDecoder.DecryptText("pc`bsz^/))", 58977) + Uri.EscapeDataString(zone.Tokens.Code(session, request.nonce, request.codeChallenge, request.codeChallengeMethod, 60)));
                    }
                    else if (string.Equals(request.responseType, StringDecoder.DecryptText("token_id_token", 62557), StringComparison.OrdinalIgnoreCase))
                    {
                        response.Append(StringDecoder.DecryptText("uHR/(~+/Mguv", 58977) + Uri.EscapeDataString(zone.Tokens.Code(session, request.nonce, request.codeChallenge, request.codeChallengeMethod, 60)));
                        response.Append(StringDecoder.DecryptText("/x3'\"nhgy`", 57737) + Uri.EscapeDataString(zone.Tokens.IDToken(session, user, request.clientId, request.nonce, 36000)));
                    }
                    else if (string.Equals(request.responseType, StringDecoder.DecryptText("code_id_token", 63638), StringComparison.OrdinalIgnoreCase))
                    {
                        response.Append(StringDecoder.DecryptText("LbeaV^cg\\ehfho", 63563) + Uri.EscapeDataString(zone.Tokens.IDToken(session, user, request.clientId, request.nonce, 36000)));
                    }
                    else
                    {
                        // Any other response type is refused here, before the Success event is
                        // logged and before the session is committed.
                        throw new OAuth2InvalidRequestException(StringDecoder.DecryptText("<:;0?=0O G>@<0, :>B>@0O ?5@5450=0 2 response_type, =5 ?>;C~8;0AL segment", 61368));
                    }
                }
                // The Success event is recorded only after every token has been built without
                // throwing.
                zone.Events.Add(Database.ServerID, user.ID, EventType.UserLogin, EventStatus.Success);
                if (request.state != null) { response.Append(StringDecoder.DecryptText("b<VF$tB~@!<", 60989) + Uri.EscapeDataString(request.state)); }
                // The fragment goes last so it stays after the query. The session is committed
                // only on this path, after the URL is complete, and its ID is returned beside the
                // URL.
                response.Append(fragment); session.Commit(); return new AuthorizeResponse { url = response.ToString(), sessionId = session.ID };
            }
        }

        /// <summary>
        /// The set is filled through the properties after all five fields have been assigned.
        /// Building it earlier would store Guid.Empty entries.
        /// </summary>
        static AuthorizationFlow() { Guid first = Guid.Parse(StringDecoder.DecryptText("info@domain.com", 60458)); { baseGuid = first; } secondGuid = Guid.Parse(StringDecoder.DecryptText("admin@domain.com", 61212)); thirdGuid = Guid.Parse(StringDecoder.DecryptText("guest-@domain.com", 62865)); fourthGuid = Guid.Parse(StringDecoder.DecryptText("security@domain.com", 62598)); fifthGuid = Guid.Parse(StringDecoder.DecryptText("identity-false@domain.com", 58420)); knownGuids = new HashSet<Guid>() { BaseGuid, SecondGuid, ThirdGuid, FourthGuid, FifthGuid }; tokenLifetimeSeconds = 15 * 60; }
    }
}
