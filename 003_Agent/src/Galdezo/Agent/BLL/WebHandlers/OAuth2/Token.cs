/*
 * Serves an OAuth2 token endpoint for local callers. It reads grant parameters from a form-encoded
 * POST body or from the query string. It identifies the caller by mapping the TCP connection to
 * its owning process and that process's user session, then finds the primary zone and the user's
 * workspace. The refresh_token and client_credentials grants both return the user's current web
 * session access token with a new refresh token. Any exception along the way is logged and
 * returned as a JSON OAuth2 error.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Jwt;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.WebServer;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

namespace Galdezo.Agent.BLL.WebHandlers.OAuth2;

/// <summary>
/// The accepted client set and the built-in client id are static, so every handler instance shares
/// them.
/// </summary>
public sealed class Token : RequestHandlerAsync
{
    /// <summary>
    /// System user client.
    /// </summary>
    private static readonly Guid SystemClient = Guid.Parse("fa56f361-f09f-4e6b-b583-f3ec5083fa01");
    /// <summary>
    /// Exposes the single built-in client id, which is also the only member the accepted set starts
    /// with.
    /// </summary>
    internal static Guid ClientId => SystemClient;

    /// <summary>
    /// Set of accepted clients.
    /// </summary>
    private static readonly HashSet<Guid> Clients = new HashSet<Guid>()
    {
        ClientId
    };
    /// <summary>
    /// Returns the live set itself rather than a copy, so any id added through it is accepted by
    /// both grants from then on.
    /// </summary>
    internal static HashSet<Guid> ClientIds => Clients;

    public override bool Dynamic
    {
        get { return false; }
    }

    public Token()
        : base("")
    {
        // Session is set to false; the caller's identity is resolved from the process that owns
        // the connection instead.
        Session = false;
    }

    protected override async System.Threading.Tasks.Task HandleRequestAsync(HttpContext httpContext)
    {
        HttpRequest httpRequest = httpContext.Request;
        HttpResponse httpResponse = httpContext.Response;
        try
        {
            switch (httpRequest.Method)
            {
                // Preflight requests get an empty 200 response without any parameter or session
                // checks.
                case "OPTIONS":
                    {
                        httpResponse.StatusCode = HttpStatusCode.OK;
                        break;
                    }
                default:
                    {
                        NameValueCollection query;
                        bool post = false;
                        // The method test is ordinal and case-sensitive, so only an exact "POST"
                        // reads the body, and both grants below reject every other method.
                        if (httpRequest.Method.Equals("POST"))
                        {
                            post = true;

                            // The whole Content-Type header is compared, ignoring case only, so a
                            // value carrying extra parameters after the media type is rejected.
                            if (!"application/x-www-form-urlencoded".Equals(httpRequest.ContentType, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new OAuth2InvalidRequestException("Unsupported content type.");
                            }

                            // Get query/form string parameters.
                            query = await HttpQuery.ParseAsync(httpRequest.InputStream).ConfigureAwait(false);
                        }
                        else
                        {
                            // Non-POST requests take parameters from the URL; they still go
                            // through the session checks but end at the Insecure connection error
                            // for either known grant.
                            query = httpRequest.QueryString;
                        }

                        // Get parameters.
                        TokenResponse? tokenResponse = null;
                        // A missing grant_type fails before any session lookup; state stays
                        // optional and is enforced only when a refresh token carries a state
                        // claim.
                        string grant_type = query["grant_type"] ?? throw new OAuth2MissingParameterException("grant_type");
                        string? state = query["state"];

                        // Get session.
                        UserSession? userSession = null;
                        // Resolves the caller as remote endpoint, then owning process id, process,
                        // session id and UserSession. Any exception in this chain is swallowed,
                        // leaving userSession null, so it ends in the same rejection as an unknown
                        // process.
                        try
                        {
                            // Validate session.
                            int? remoteProcessId = TcpPortOwnerLookup.GetOwningProcessId(httpRequest.RemoteEndPoint);
                            if (!remoteProcessId.HasValue)
                            {
                                throw new OAuth2InvalidRequestException("Origin IP unauthorized.");
                            }
                            using Process remoteProcess = Process.GetProcessById(remoteProcessId.Value);
                            userSession = UserSessions.Get(remoteProcess.GetSessionId());
                        }
                        catch { }
                        if (userSession == null)
                        {
                            throw new OAuth2InvalidRequestException("Origin IP unauthorized.");
                        }
                        // Missing session, zone and workspace all report the same Origin IP
                        // unauthorized message, so the response does not show which step failed.
                        Zone? zone = Zones.Primary;
                        if (zone == null)
                        {
                            throw new OAuth2InvalidRequestException("Origin IP unauthorized.");
                        }
                        // The workspace is looked up under the system context token by the
                        // session's user name.
                        Workspace? workspace = zone.Workspaces.GetByUserName(EnvironmentContextToken.System, userSession.Name);
                        if (workspace == null)
                        {
                            throw new OAuth2InvalidRequestException("Origin IP unauthorized.");
                        }

                        // Resolve response.
                        if (string.Equals(grant_type, "refresh_token"))
                        {
                            if (!post)
                            {
                                throw new OAuth2InvalidRequestException("Insecure connection.");
                            }

                            // The client id must parse as a Guid and be in the accepted set;
                            // either failure gives the same unauthorized-client error quoting the
                            // raw value.
                            string client_id = query["client_id"] ?? throw new OAuth2MissingParameterException("client_id");
                            string refresh_token = query["refresh_token"] ?? throw new OAuth2MissingParameterException("refresh_token");

                            // Validate client.
                            if (!Guid.TryParse(client_id, out Guid clientId) || !ClientIds.Contains(clientId))
                            {
                                throw new OAuth2UnauthorizedClient($"Unauthorized client \"{client_id}\".");
                            }

                            // Validate parameters.
                            JsonWebToken jsonWebToken = JsonWebToken.Parse(refresh_token);
                            // zone.Connection decides whether the parsed token is a valid refresh
                            // token, and the claim checks below run only after it accepts it.
                            if (!zone.Connection.IsValidToken(TokenType.Refresh, jsonWebToken))
                            {
                                throw new OAuth2InvalidRequestException("Invalid refresh token.");
                            }
                            // If the token carries a state claim, the request must send the same
                            // state, compared ordinally; a token without one accepts any state or
                            // none.
                            if (jsonWebToken.Claims.TryGetValue("state", out object stateClaim))
                            {
                                if (state == null || !string.Equals(stateClaim.ToString(), state))
                                {
                                    throw new OAuth2InvalidRequestException("Invalid state parameter.");
                                }
                            }
                            // The type claim must be present and its text must parse as the
                            // integer 4; "4" passes, while "refresh" or 5 fails.
                            if (jsonWebToken.Claims["type"] == null || !int.TryParse(jsonWebToken.Claims["type"].ToString(), out int claimTokenType) || claimTokenType != 4)
                            {
                                throw new OAuth2InvalidRequestException("Invalid refresh token.");
                            }
                            // The id claim must be a Guid, and it is later compared with the
                            // caller's current web session id.
                            if (jsonWebToken.Claims["id"] == null || !Guid.TryParse(jsonWebToken.Claims["id"].ToString(), out Guid claimUserSessionId))
                            {
                                throw new OAuth2InvalidRequestException("Invalid refresh token.");
                            }

                            // Validate token ID.
                            WebSession? userSessionFromTokensClient = userSession.GetWebSession(workspace, UserSession.SessionLookupMode.EnsureValid);
                            if (userSessionFromTokensClient == null)
                            {
                                throw new OAuth2UnauthorizedClient($"Unauthorized client \"{client_id}\".");
                            }
                            Guid userSessionFromTokensClientId = userSessionFromTokensClient.ID;
                            // A token issued for a different web session is rejected even when
                            // every other check passed.
                            if (!userSessionFromTokensClientId.Equals(claimUserSessionId))
                            {
                                throw new OAuth2InvalidRequestException("Invalid refresh token.");
                            }

                            // Create response.
                            tokenResponse = new TokenResponse
                            {
                                token_type = "Bearer",
                                access_token = userSessionFromTokensClient.Token.ToString(),
                                expires_in = 1800,
                                refresh_token = zone.Connection.CreateRefreshToken(workspace, claimUserSessionId, state).ToString(),
                            };
                            // The access token returned is the session's existing token; its
                            // string is parsed back through zone.Connection and stored on the
                            // session. expires_in is 1800 seconds, i.e. 30 minutes, and the new
                            // refresh token keeps the request's state.
                            userSessionFromTokensClient.ReplaceToken(zone.Connection.ParseAccessToken(tokenResponse.access_token));
                        }
                        else if (string.Equals(grant_type, "client_credentials"))
                        {
                            // Client credentials also require a form POST and an accepted client
                            // id, but no refresh token.
                            if (!post)
                            {
                                throw new OAuth2InvalidRequestException("Insecure connection.");
                            }

                            string client_id = query["client_id"] ?? throw new OAuth2MissingParameterException("client_id");

                            // Validate client.
                            if (!Guid.TryParse(client_id, out Guid clientId) || !ClientIds.Contains(clientId))
                            {
                                throw new OAuth2UnauthorizedClient($"Unauthorized client \"{client_id}\".");
                            }

                            // Create response.
                            if (httpRequest.UrlReferrer == null || !httpRequest.UrlReferrer.IsMatch(httpRequest.IsSecureConnection ? "https" : "http") && !httpRequest.UrlReferrer.IsMatch(zone.Uri))
                            {
                                // Because && binds tighter than ||, the request is refused when
                                // there is no Referer, or when the Referer passes IsMatch for
                                // neither the connection's scheme nor the zone URI.
                                throw new OAuth2UnauthorizedClient("Forbidden request URL.");
                            }
                            // No token is compared here; the session's current id becomes the id
                            // claim inside the new refresh token.
                            WebSession? userSessionFromTokensClient = userSession.GetWebSession(workspace, UserSession.SessionLookupMode.EnsureValid);
                            if (userSessionFromTokensClient == null)
                            {
                                throw new OAuth2UnauthorizedClient($"Unauthorized client \"{client_id}\".");
                            }
                            tokenResponse = new TokenResponse
                            {
                                token_type = "Bearer",
                                access_token = userSessionFromTokensClient.Token.ToString(),
                                expires_in = 1800,
                                refresh_token = zone.Connection.CreateRefreshToken(workspace, userSessionFromTokensClient.ID, state).ToString(),
                            };
                        }

                        // tokenResponse stays null only when grant_type named neither supported
                        // grant, which ends in the Unsupported grant type error.
                        if (tokenResponse != null)
                        {
                            httpResponse.ContentType = "application/json";
                            httpResponse.StatusCode = HttpStatusCode.OK;
                            await JsonSerializer.ToStreamAsync(tokenResponse, httpResponse.OutputStream).ConfigureAwait(false);
                        }
                        else
                        {
                            throw new OAuth2InvalidRequestException("Unsupported grant type.");
                        }
                        break;
                    }
            }
        }
        catch (Exception ex)
        {
            // Every failure, including the OAuth2 validation errors thrown above, is logged and
            // answered with status 500 and a JSON OAuth2Error built from the exception.
            LogManager.Write(LogLevel.Error, "HandleWebRequest", ex);

            OAuth2Error error = new OAuth2Error(ex);
            httpResponse.ContentType = "application/json";
            httpResponse.StatusCode = HttpStatusCode.InternalServerError;
            await JsonSerializer.ToStreamAsync(error, httpResponse.OutputStream).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// JSON body of a successful token response; field names follow the OAuth2 wire names, and null
    /// fields are left out of the output.
    /// </summary>
    internal sealed class TokenResponse
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string access_token;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string token_type;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string refresh_token;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public int? expires_in;
    }
}
