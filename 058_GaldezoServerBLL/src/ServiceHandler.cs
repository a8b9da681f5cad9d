/*
 * Serves the server's REST API. Each request's start bumps global and per-zone request counters
 * and adds the zone's HSTS header on secure connections. A token's permission check, a per-request
 * cache scope that EndRequest disposes, and the choice of service root from the token's kind are
 * set up here too. Auth and CORS checks go to RequestHandler through SecurityHandler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.Config;
using Galdezo.WebServer;

namespace Galdezo.Server.BLL
{
    public class ServiceHandler : RestService
    {
        public ServiceHandler() : base(GaldezoServer.Name, Database.Model)
        {
            CrossDomain = false;
            Metadata = Configuration.Metadata;

            // Every request passes through HandleRequest, which gives RequestHandler the service's
            // methods and headers as comma-separated lists for its auth and CORS check.
            SecurityHandler = HandleRequest;
        }

        protected override async global::System.Threading.Tasks.Task BeginRequestAsync(HttpContext httpContext)
        {
            await base.BeginRequestAsync(httpContext);

            Database.Insights.RestRequests.Increment();

            // Counting and HSTS per zone happen only when the session is an EnvironmentContext
            // with a Zone; other requests only raise the global counter.
            if (httpContext.Session is EnvironmentContext && ((EnvironmentContext)httpContext.Session).Zone is Zone zone)
            {
                zone.Insights.RestRequests.Increment();

                // The header is sent only over a secure connection and only when the zone defines
                // a value.
                if (zone.HstsValue != null && httpContext.Request.IsSecureConnection)
                    httpContext.Response.AddHeader(ApiHeader.HttpStrictTransportSecurity, zone.HstsValue);
            }
        }

        private bool HandleRequest(HttpContext context, object session, string type)
        {
            return RequestHandler.HandleAuthCorsRequest(context, session as EnvironmentContext, String.Join(", ", Methods), String.Join(", ", Headers));
        }

        public override RestTransaction StartTransaction()
        {
            return new RequestTransaction();
        }

        protected override void BeginRequest(RestRequestContext request)
        {
            bool inheritRequestCacheScope = false;

            if (request.Session is EnvironmentContextToken token)
            {
                // A null inner token skips the permission check; only an explicit false denies.
                if (token.Token?.VerifyPermission(request) == false)
                    throw new RestAccessDeniedException();

                // Read before the flag is updated: a token with inherit set and a scope lets this
                // request inherit even if it writes, but a writing or transactional request clears
                // the flag, so later requests start a fresh scope.
                inheritRequestCacheScope = token.RequestCacheScopeInherit && token.RequestCacheScope != null;

                token.RequestCacheScopeInherit = request.Transaction == null && request.ReadOnly && token.RequestCacheScopeInherit && token.RequestCacheScope != null;
            }

            // Inside a transaction the cache is bypassed; read-only requests get read access,
            // others read-write.
            request.SetData(RequestData.CacheScope, new CacheScope(inheritRequestCacheScope, request.Transaction == null ? Galdezo.Cache.CacheBehavior.Valid : Galdezo.Cache.CacheBehavior.Bypass,
                request.ReadOnly ? Galdezo.Cache.CacheAccess.Read : Galdezo.Cache.CacheAccess.ReadWrite));
        }

        protected override void EndRequest(RestRequestContext request)
        {
            // Relies on BeginRequest having stored the scope; without it GetData would have
            // nothing to dispose.
            request.GetData<CacheScope>(RequestData.CacheScope).Dispose();
        }

        protected override Task<object> RootAsync(object session)
        {
            EnvironmentContext context = session as EnvironmentContext;

            // Checks run in order: missing or authentication-type token, expiry, then environment,
            // which must be API or None.
            if (context == null || context.Token == null || context.Token.Type == TokenType.Authentication)
                throw new RestMissingTokenException();

            if (context.Token.Expired)
                throw new RestExpiredTokenException();

            if (context.Token.Environment != EnvironmentType.API && context.Token.Environment != EnvironmentType.None)
                throw new RestAccessDeniedException(GaldezoStrings.OnlyApi);

            // Workspace tokens reach their zone's service root, or null without a zone; server
            // tokens reach the system object; any other token type is denied.
            if (context.Token is AccessTokenWorkspace)
                return global::System.Threading.Tasks.Task.FromResult<object>(context.Zone?.ServiceRoot);

            if (context.Token is AccessTokenServer)
                return global::System.Threading.Tasks.Task.FromResult<object>(Database.System);

            throw new RestAccessDeniedException(GaldezoStrings.OnlyApi);
        }
    }
}
