/*
 * Serves the "/slo" endpoint in two modes. A normal request collects logout actions from every
 * registered handler and from the user's identity source, fills in their URLs and writes them as a
 * serialized Response. A request with reportSLOStatus=1 renders the "SLO" template to report one
 * action's status instead. Handlers live in a static list shared by all instances and filled
 * through RegisterLogoutHandler. An action URL may hold the {action-status-url} placeholder, which
 * becomes a link back to this endpoint in report mode carrying that action's id, tying the two
 * modes together.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.Server.Auth
{
    /// <summary>
    /// Handles Single Logout (SLO) requests.
    /// </summary>
    public class SLO : BLL.RequestHandler
    {
        /// <summary>
        /// Defines possible states for logout action status reports.
        /// </summary>
        public enum LogoutActionStatus
        {
            /// <summary>
            /// Logout action failed.
            /// </summary>
            Error = 0,
            /// <summary>
            /// Logout action completed successfully.
            /// </summary>
            Success = 1,
            /// <summary>
            /// Logout action was skipped.
            /// </summary>
            Skipped = 2
        }

        /// <summary>
        /// Defines a method signature for logout event handlers.
        /// </summary>
        /// <param name="session">Active user session.</param>
        public delegate IEnumerable<LogoutAction> LogoutHandler(BLL.Session session);

        /// <summary>
        /// Describes one logout step sent to the client; the JSON names come from the attributes on
        /// each property.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public class LogoutAction
        {
            /// <summary>
            /// Read back through the actionId query value in report mode; for identity-source
            /// actions it is the source's ID as a string, and it is escaped into the reporting URL.
            /// </summary>
            [JsonProperty(Name = "id")]
            public string Id { get; set; }

            [JsonProperty(Name = "name")]
            public string Name { get; set; }

            [JsonProperty(Name = "displayName")]
            public string DisplayName { get; set; }

            /// <summary>
            /// May contain {action-status-url}, which HandleRequest replaces for every collected
            /// action before the response is written.
            /// </summary>
            [JsonProperty(Name = "url")]
            public string Url { get; set; }

            [JsonProperty(Name = "secure")]
            public bool Secure { get; set; }

            [JsonProperty(Name = "embeddedSupported")]
            public bool EmbeddedSupported { get; set; }

            /// <summary>
            /// For identity-source actions this is set when the URL contains the
            /// {action-status-url} placeholder.
            /// </summary>
            [JsonProperty(Name = "reporting")]
            public bool Reporting { get; set; }

            /// <summary>
            /// Identity-source actions set this to false; handler-built actions choose their own
            /// value.
            /// </summary>
            [JsonProperty(Name = "needSession")]
            public bool NeedSession { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public class Response
        {
            /// <summary>
            /// Starts empty, so a request with no session, or one that fails early, still
            /// serializes an empty list.
            /// </summary>
            public List<LogoutAction> logoutActions = new List<LogoutAction>();
        }

        /// <summary>
        /// Static, so registrations are shared by every SLO instance for the life of the process;
        /// handlers run in the order they were added.
        /// </summary>
        private static readonly List<LogoutHandler> m_logouts = new List<LogoutHandler>();

        /// <summary>
        /// Registers a delegate for the logout event.
        /// </summary>
        /// <param name="handle">Event handler to register.</param>
        public static void RegisterLogoutHandler(LogoutHandler handle)
        {
            // Duplicates are not filtered, so adding the same handler twice makes it run twice on
            // each logout.
            m_logouts.Add(handle);
        }

        /// <summary>
        /// Reports the given logout action as completed.
        /// </summary>
        /// <param name="httpContext">Current HTTP context.</param>
        /// <param name="id">Id of the SLO action to be reported.</param>
        /// <param name="status">Status of the SLO action to be reported.</param>
        public static void ReportLogoutActionStatus(WebServer.HttpContext httpContext, string id, LogoutActionStatus status)
        {
            string statusStr;

            // Error and any value outside the enum fall through to the same default branch.
            switch (status)
            {
                case LogoutActionStatus.Success:
                    statusStr = "SUCCESS";
                    break;
                case LogoutActionStatus.Skipped:
                    statusStr = "SKIPPED";
                    break;
                case LogoutActionStatus.Error:
                default:
                    statusStr = StringDecoder.DecryptText("", 61294);
                    break;
            }

            httpContext.Response.StatusCode = HttpStatusCode.OK;
            // The id is escaped before it reaches the template, so an id "a b" arrives as "a%20b".
            Dictionary<string, object> reportArgs = new Dictionary<string, object> {
                ["id"] = Uri.EscapeDataString(id),
                ["status"] = statusStr
            };

            // The response status is set to OK before the template renders.
            httpContext.TemplateRequest("SLO", reportArgs);
        }

        /// <summary>
        /// Creates a new <see cref="SLO"/> request handler.
        /// </summary>
        public SLO() : base("/slo")
        {
            // Requests here read the session from the cookie with CacheBehavior.Fresh.
            SessionCookie = true;
            SessionCacheBehavior = CacheBehavior.Fresh;
        }

        /// <summary>
        /// Handles the request.
        /// </summary>
        /// <param name="httpContext">Current HttpContext instance.</param>
        /// <param name="context">Request context.</param>
        protected override void HandleRequest(WebServer.HttpContext httpContext, BLL.EnvironmentContext context)
        {
            WebServer.HttpRequest request = httpContext.Request;
            WebServer.HttpResponse response = httpContext.Response;

            // Report mode needs the value "1"; any other value, or none, takes the logout path
            // below.
            string reportSloStatus = request.QueryString.Get("reportSLOStatus");

            if (reportSloStatus != null && reportSloStatus.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string actionId = request.QueryString.Get("actionId");

                    // A missing or empty actionId is logged and answered with status 500 and no
                    // body.
                    if (string.IsNullOrEmpty(actionId))
                    {
                        LogManager.Write(LogLevel.Error, "Skipped SLO reporting - \"actionId\" not passed.");
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        return;
                    }

                    // This path always reports Success; Skipped and Error come only from direct
                    // calls to ReportLogoutActionStatus.
                    ReportLogoutActionStatus(httpContext, actionId, LogoutActionStatus.Success);
                }
                catch (Exception ex)
                {
                    // A failure while reporting is logged as a warning and swallowed, so the
                    // response keeps whatever status it already had.
                    LogManager.Write(LogLevel.Warning, "Skipped SLO reporting.", ex);
                }

                // Report mode never runs the logout collection below.
                return;
            }

            Response sloResponse = new Response();

            try
            {
                // A null context or session skips collection and leaves the action list empty.
                BLL.Session session = context?.Session;

                if (session != null)
                {
                    // A read-only session is refetched by its ID with ReadWrite access, so
                    // handlers receive a session they can change.
                    if (!session.IsWritable)
                        session = context.Zone.Sessions.Get(session.ID, CacheBehavior.Default, CacheAccess.ReadWrite);

                    // Handlers and the identity-source lookup run under the system environment
                    // context rather than the caller's.
                    using (new BLL.EnvironmentScope(BLL.EnvironmentContext.System))
                    {
                        foreach (LogoutHandler handle in m_logouts)
                        {
                            // Each handler is isolated: if it throws, even after yielding some
                            // actions that were already added, the error is logged and the
                            // remaining handlers still run.
                            try
                            {
                                foreach (LogoutAction logoutAction in handle(session))
                                {
                                    sloResponse.logoutActions.Add(logoutAction);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogManager.Write(LogLevel.Warning, "Skipped logout based on session.", ex);
                            }
                        }

                        // The lookup happens only when the user has an ID; a missing user, zone or
                        // source list gives null through the null-conditional chain.
                        BLL.IdentitySource idSource = context.User?.ID != null ? context.Zone?.IdentitySources?.Instance(context.User.ID, CacheBehavior.Valid) : null;

                        if (idSource is object)
                        {
                            // The name passed to Logout is the text after the first backslash, so
                            // "DOMAIN\alice" becomes "alice"; with no backslash IndexOf returns -1
                            // and Substring(0) passes the whole ID.
                            string sloUrl = idSource.Logout(context.User.ID.Substring(context.User.ID.IndexOf('\\') + 1))?.ToString();

                            // A null or empty logout URL means the identity source contributes no
                            // action.
                            if (!string.IsNullOrEmpty(sloUrl))
                            {
                                sloResponse.logoutActions.Add(new LogoutAction {
                                    Name = idSource.Name,
                                    DisplayName = idSource.DisplayName,
                                    Id = idSource.ID.ToString(),
                                    Url = sloUrl,
                                    Secure = sloUrl.StartsWith("https://"),
                                    EmbeddedSupported = true,
                                    Reporting = sloUrl.Contains("{action-status-url}"),
                                    NeedSession = false
                                });
                            }
                        }

                        // Normalize reporting url
                        string sloReportingUrl = Uri.EscapeDataString(request.Url.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Path | UriComponents.StrongPort, UriFormat.Unescaped) + "?reportSLOStatus=1&actionId=");

                        // The reporting URL is this request's scheme, host, port and path, with
                        // the query dropped, plus "?reportSLOStatus=1&actionId=", escaped as one
                        // string; each action's escaped Id is appended. Handler actions get the
                        // same substitution, so every action needs a non-null Url or the outer
                        // catch ends the loop.
                        foreach (LogoutAction logoutAction in sloResponse.logoutActions)
                        {
                            logoutAction.Url = logoutAction.Url.Replace("{action-status-url}", sloReportingUrl + Uri.EscapeDataString(logoutAction.Id));

                            // A null or empty display name falls back to Name.
                            if (string.IsNullOrEmpty(logoutAction.DisplayName))
                                logoutAction.DisplayName = logoutAction.Name;
                        }
                    }
                }
                else
                {
                    // Without a session nothing is collected, and the response is still OK with an
                    // empty list.
                    LogManager.Write(LogLevel.Error, "Unable to refetch session - no active session.");
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning; the finally block still writes
                // whatever actions were collected before it.
                LogManager.Write(LogLevel.Warning, "Unable to complete logout request.", ex);
            }
            finally
            {
                response.ContentType = StringDecoder.DecryptText("", 60179);
                // The status is OK in every outcome of this path, so a failure shows only as an
                // empty or shorter action list.
                response.StatusCode = HttpStatusCode.OK;
                JsonSerializer.ToStream(sloResponse, response.OutputStream);
            }
        }
    }
}
