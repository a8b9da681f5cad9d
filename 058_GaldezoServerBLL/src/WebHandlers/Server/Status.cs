/*
 * Health probe that answers plain text "Server is up", or 503 with "Server is down". Caching
 * headers are set before anything else, and non-GET requests get 405. Under the system environment
 * it checks three things in order: Contents is available, this server's record can be read from
 * the database, and that record is not in maintenance. The first failing check ends the request.
 */
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.WebServer;
using System;
using System.IO;
using System.Net;

namespace Galdezo.Server.BLL.WebHandlers.Server
{
    public class Status : RequestHandler
    {
        public Status() : base("/svc2/status")
        {
            Session = false;
        }


        protected override void HandleRequest(global::Galdezo.WebServer.HttpContext httpContext, EnvironmentContext context)
        {
            var Request = httpContext.Request;
            var Response = httpContext.Response;

            // Set before the method check so every reply, errors included, carries the content
            // type and no-cache headers.
            Response.ContentType = "text/plain";
            Response.AddHeader("Pragma", DateTime.UtcNow.ToString("R"));
            Response.Headers["Cache-Control"] = "no-cache";
            // An Expires equal to the current time marks the reply as already stale.
            Response.Headers["Expires"] = DateTime.UtcNow.ToString("R");

            if (Request.Method != "GET")
            {
                ShowError(HttpStatusCode.MethodNotAllowed, Response);
                using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
                {
                    Writer.Write("Method not allowed");
                }
                return;
            }

            // All three checks run under the system context; the scope is disposed before "Server
            // is up" is written.
            using (new EnvironmentScope(EnvironmentContext.System))
            {
                // When we are not set up yet, but application is already travelling
                if (!Contents.Available)
                {
                    ShowError(HttpStatusCode.ServiceUnavailable, Response);
                    using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
                    {
                        Writer.Write("Server is down");
                    }
                    return;
                }

                BLL.Server Server = null;
                // Reading this server's own record also serves as a database reachability test;
                // any exception is treated as the server being down.
                try
                {
                    // Request server information (to be shure the dtabase is available
                    Server = Database.System.Servers.Get(Database.ServerID, CacheBehavior.Default, CacheAccess.Default);
                    // A null record is turned into an exception so that the single catch handles
                    // both outcomes.
                    if (Server == null) throw new InvalidOperationException("Unknown server communication error");
                }
                catch (Exception)
                {
                    ShowError(HttpStatusCode.ServiceUnavailable, Response);
                    using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
                    {
                        Writer.Write("Server is down");
                    }
                    return;
                }

                if (Server.Maintenance)
                {
                    ShowError(HttpStatusCode.ServiceUnavailable, Response);
                    using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
                    {
                        Writer.Write("Server is down");
                    }
                    return;
                }
            }

            // Reached only when all three checks pass.
            using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
            {
                Writer.Write("Server is up");
            }
        }
    }
}
