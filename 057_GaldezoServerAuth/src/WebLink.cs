/*
 * Redirects a workspace session to the URL of a stored "web-link" action at "auth/weblink". A GET
 * must carry a session_id equal to the current session, and the request token must be an
 * AccessTokenWorkspace. Only then is the link_id looked up among the actions, and the action must
 * be enabled and have a url setting. That url is expanded through the context's variable set, the
 * session cookie is set and the client is redirected.
 */
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using System;

namespace Galdezo.Server.Auth
{
    public class WebLink : BLL.RequestHandler
    {
        public WebLink()
            : base("auth/weblink")
        {
            SessionCookie = true;
        }

        protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
        {
            HttpRequest httpRequest = httpContext.Request;
            HttpResponse httpResponse = httpContext.Response;

            if (httpRequest.Method != "GET")
            {
                // No try/catch is used here, so every validation exception leaves this method
                // uncaught.
                throw new OAuth2InvalidRequestException("HTTP GET is required by /weblink");
            }
            if (!Guid.TryParse(httpRequest.QueryString.Get("session_id"), out Guid sessionId))
            {
                throw new OAuth2InvalidRequestException("'session_id' is required and must be a valid GUID.");
            }
            // A parsed but different session id is rejected here, separately from an unparsable
            // one.
            if (!context.Session.ID.Equals(sessionId))
            {
                throw new OAuth2InvalidRequestException("'session_id' does not match the request session.");
            }
            if (!(context.Token is AccessTokenWorkspace))
            {
                throw new OAuth2InvalidRequestException("request bearer token is not an AccessTokenWorkspace");
            }

            Guid linkId;
            if (!Guid.TryParse(httpRequest.QueryString.Get("link_id"), out linkId))
            {
                // A bad link_id, a missing action, a wrong type, a disabled link and a missing url
                // all give the same "Weblink was not found" message.
                throw new OAuth2InvalidRequestException("Weblink was not found");
            }

            Galdezo.Server.BLL.Action action = Actions.GetById(context, linkId, Cache.CacheBehavior.Valid, Cache.CacheAccess.Read);
            object enabled = null;
            if (action == null ||
                !action.Type.Equals("web-link", StringComparison.OrdinalIgnoreCase) ||
                !action.Settings.TryGetValue("enabled", out enabled) ||
                !(enabled is bool && (bool)enabled))
            {
                throw new OAuth2InvalidRequestException("Weblink was not found");
            }

            object urlObject;
            if (!action.Settings.TryGetValue("url", out urlObject) || urlObject == null)
            {
                throw new OAuth2InvalidRequestException("Weblink was not found");
            }

            var url = context.VariableSet.Parse(urlObject.ToString());

            // The cookie is written before the redirect so that it is sent along with the redirect
            // response.
            SessionHelper.SetCookie(context.Session, httpContext);
            httpResponse.Redirect(url);
        }
    }
}
