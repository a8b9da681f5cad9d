/*
 * Serves user claims for a bearer token. HandleUserInfoRequest sets CORS headers and answers
 * preflight requests directly. It checks the bearer token and its openid scope, then delegates to
 * HandleGetRequest, which writes the claims as JSON. The token's session builds the environment
 * context whose user supplies the claims. HandleErrorResponse writes an error and
 * error_description object with the same JSON framing.
 */
using Galdezo.Json;
using Galdezo.Server.IdentityProvider.OAuth2;
using System.Collections.Generic;
using System.Linq;

internal class UserInfoEndpoint
{
    private static void HandleGetRequest(Galdezo.WebServer.HttpContext httpContext, Galdezo.Server.BLL.EnvironmentContext context, Galdezo.Server.BLL.Session session, Provider server, SignedGrant grant)
    {
        var response = httpContext.Response;
        var user = context.User;
        // With no user in the context, id becomes a new random GUID on every call and the other
        // three values are null.
        var info = new Dictionary<string, string>
            {
                { @"id", user?.ID ?? System.Guid.NewGuid().ToString() },
                { @"name", user?.DisplayName },
                { @"email", user?.Mail },
                { @"preferred_username", user?.UserPrincipalName }
            };
        response.ContentType = @"application/json";
        response.StatusCode = System.Net.HttpStatusCode.OK;
        // Disposing the output stream after serialization ends the response body.
        using (var stream = response.OutputStream)
        {
            JsonSerializer.ToStream(info, stream);
        }
    }

    private static void HandleErrorResponse(Galdezo.WebServer.HttpContext httpContext, Provider server, string error, string errorDescription)
    {
        var response = httpContext.Response;
        var data = new Dictionary<string, string>
        {
            { @"error", error },
            { @"error_description", errorDescription}
        };
        response.ContentType = @"application/json";
        response.StatusCode = System.Net.HttpStatusCode.OK;
        using (var stream = response.OutputStream)
        {
            JsonSerializer.ToStream(data, stream);
        }
    }

    public static void HandleUserInfoRequest(Galdezo.WebServer.HttpContext httpContext, Galdezo.Server.BLL.Zone zone, Provider server)
    {
        var request = httpContext.Request;
        var response = httpContext.Response;
        response.Headers.Set(@"Access-Control-Allow-Methods", @"GET, OPTIONS");
        // The allowed origin echoes the request's Origin header, reduced to scheme, host and port.
        // Without an Origin header, the endpoint's own URL is used instead. A malformed Origin
        // value makes the Uri constructor throw.
        response.Headers.Add(@"Access-Control-Allow-Origin", (string.IsNullOrEmpty(request.Headers[@"Origin"]) ? httpContext.Request.Url : new System.Uri(request.Headers[@"Origin"])).GetComponents(System.UriComponents.SchemeAndServer, System.UriFormat.Unescaped));
        response.Headers.Add(@"Access-Control-Allow-Credentials", @"true");
        response.Headers.Add(@"Access-Control-Allow-Headers", @"authorization, content-type");
        // Preflight requests get only the CORS headers and a 200 status with no body; no token is
        // checked for them.
        if (request.Method == @"OPTIONS")
        {
            response.StatusCode = System.Net.HttpStatusCode.OK;
            return;
        }

        var authorization = request.Headers[@"Authorization"];
        // The scheme match ignores case, so "bearer " is accepted as well.
        if (authorization == null || !authorization.StartsWith(@"Bearer ", System.StringComparison.OrdinalIgnoreCase))
            throw new Galdezo.OAuth2.OAuth2AccessDenied(@"No Bearer Token supplied in Authorization.");

        // Offset 7 is the length of "Bearer ", and the remaining text is trimmed before it is
        // parsed against the zone.
        var token = SignedGrant.ParseSignedToken(zone, authorization.Substring(7).Trim());
        if (!token.Scope.Contains(@"openid"))
            throw new Galdezo.OAuth2.OAuth2AccessDenied(@"Insufficient scope to invoke this end point");
        // The environment context is rebuilt from the token's session, so the claims come from the
        // user bound to that session.
        HandleGetRequest(httpContext, Galdezo.Server.BLL.EnvironmentContextToken.Get(httpContext, token.Session), token.Session, server, token);
    }
}
