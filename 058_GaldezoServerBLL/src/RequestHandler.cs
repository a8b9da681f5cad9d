/*
 * Base for web request handlers: each request is passed to subclasses with the session cast to an
 * EnvironmentContext. It also offers CORS checks for authentication requests and an error-page
 * helper. HandleAuthCorsRequest validates the Origin header through IsTrustedAuthCorsRequest and
 * answers 403 when the origin is not trusted. Otherwise it echoes the origin's scheme and server
 * along with any allowed methods and headers. The string overload resolves protocol-relative
 * sources and accepts relative ones, then compares against the request's own server and the zone's
 * configured sites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.WebServer;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    public abstract class RequestHandler : Galdezo.WebServer.RequestHandler
    {
        private bool _sessionCookie;
        public bool SessionCookie
        {
            get => _sessionCookie;
            protected set => _sessionCookie = value;
        }

        private CacheBehavior _sessionCacheBehavior = CacheBehavior.Valid;
        public CacheBehavior SessionCacheBehavior
        {
            get => _sessionCacheBehavior;
            protected set => _sessionCacheBehavior = value;
        }

        protected RequestHandler(string path) : base(path)
        { }

        protected sealed override void HandleRequest(HttpContext httpContext)
        {
            // A session that is not an EnvironmentContext arrives as a null context, so subclasses
            // must handle null.
            HandleRequest(httpContext, httpContext.Session as EnvironmentContext);
        }

        protected abstract void HandleRequest(HttpContext httpContext, EnvironmentContext context);

        public static bool HandleAuthCorsRequest(HttpContext httpContext, EnvironmentContext context, string allowMethods, string allowHeaders)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;

            response.Headers.Set("X-Header", "Origin");

            // Without an Origin header nothing is checked and no CORS headers are added, but the
            // request still counts as allowed.
            if (!string.IsNullOrEmpty(request.Headers["Origin"]))
            {
                Uri origin = string.IsNullOrEmpty(request.Headers["Origin"]) ? null : new Uri(request.Headers["Origin"]);

                if (!IsTrustedAuthCorsRequest(httpContext, context, origin))
                {
                    response.StatusCode = HttpStatusCode.Forbidden;
                    return false;
                }

                // Only the scheme, host and any non-default port of the origin are echoed, never
                // its path.
                response.Headers["Access-Control-Allow-Origin"] = (origin ?? httpContext.Request.Url).GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

                if (allowMethods != null) response.Headers["Access-Control-Allow-Methods"] = allowMethods;
                if (allowHeaders != null) response.Headers["Access-Control-Allow-Headers"] = allowHeaders;
            }

            return true;
        }

        public static bool IsTrustedAuthCorsRequest(HttpContext httpContext, EnvironmentContext context, Uri sourceUri)
        {
            // Checks run in order: the request's own server is always trusted; without a zone or
            // with CORS auth off, anything is trusted; otherwise a null source fails and the rest
            // must match the zone's sites.
            if (sourceUri != null && sourceUri.IsMatch(httpContext.Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped))) return true;
            if (!(context?.Zone?.CorsAuthEnabled ?? false)) return true;
            if (sourceUri == null) return false;

            return sourceUri.IsMatch(context.Zone.CorsAuthSites);
        }

        public static bool IsTrustedAuthCorsRequest(HttpContext httpContext, EnvironmentContext context, string source)
        {
            if (source != null && source.StartsWith("//"))
            {
                // A protocol-relative source such as "//host/path" gets the current request's
                // scheme in front.
                source = $"{httpContext.Request.Url.Scheme}:{source}";
            }
            else if(Uri.IsWellFormedUriString(source, UriKind.Relative))
            {
                // A relative reference points back at this server and is accepted without further
                // checks.
                return true;
            }

            // A null or empty source becomes a null Uri, while a malformed absolute string makes
            // the Uri constructor throw.
            return  IsTrustedAuthCorsRequest(httpContext, context, string.IsNullOrEmpty(source) ? null : new Uri(source));
        }

        protected void ShowErrorPage(HttpContext httpContext, Exception ex)
        {
            var parameter = new Dictionary<string, object>();
            // A GaldezoException supplies its own code and data; any other exception is shown as
            // "GEN_ERROR" with its message and empty data.
            var castedEx = ex as GaldezoException;

            if (castedEx != null)
            {
                parameter["code"] = castedEx.Code;
                parameter["message"] = castedEx.Message;
                parameter["data"] = new Dictionary<string, object>();

                if (ex.Data != null)
                {
                    // Keys and values of the exception data are both turned into strings for the
                    // template.
                    foreach (DictionaryEntry item in castedEx.Data)
                    {
                        (parameter["data"] as Dictionary<string, object>)[item.Key.ToString()] = item.Value.ToString();
                    }
                }
            }
            else
            {
                parameter["code"] = "GEN_ERROR";
                parameter["message"] = ex.Message;
                parameter["data"] = new Dictionary<string, object>();
            }

            // The status is always 500, whatever the exception, before error-page.html is rendered
            // with these parameters.
            httpContext.Response.StatusCode = HttpStatusCode.InternalServerError;

            httpContext.TemplateRequest("error-page.html", parameter);
        }
    }

}
