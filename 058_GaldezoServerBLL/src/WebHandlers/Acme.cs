/*
 * Answers Let's Encrypt ACME http-01 challenges for the zone the request resolved to. Match
 * accepts any path that starts with the challenge prefix, ignoring case. HandleRequest takes the
 * rest of the path as the token and loads the zone by ID under the system context. It searches the
 * zone's "http-01" challenges and writes the matching key authorization as ASCII plain text with
 * status 200. A request with no zone, an empty token or an unknown token falls through to a 400
 * error.
 */
using System;
using System.Net;

using Galdezo.WebServer;
using Galdezo.Cache;
using Galdezo.Logger;

namespace Galdezo.Server.BLL.WebHandlers
{
    public class Acme : RequestHandler
    {
        public override bool Dynamic { get { return true; } } // Do not allow caching

        /// <summary>
        /// Case-insensitive prefix test; the length check comes first so Substring cannot throw on
        /// a path shorter than the prefix.
        /// </summary>
        public override bool Match(string path)
        {
            if (this.path.Length > path.Length) return false;
            return String.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
        }

        public Acme() : base("/.well-known/acme-challenge/")
        {
            this.SessionCookie = false;
        }

        protected override void HandleRequest(global::Galdezo.WebServer.HttpContext httpContext, EnvironmentContext context)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;

            // Everything after the prefix is the token, e.g. "/.well-known/acme-challenge/abc"
            // gives "abc"; it is not unescaped, and the comparison below is exact and
            // case-sensitive.
            string Path = request.Url.AbsolutePath.Substring(this.path.Length);

            if (context.Zone != null && !String.IsNullOrEmpty(Path))
            {
                // The zone is reloaded by ID through EnvironmentContext.System rather than the
                // caller's context.
                Zone Zone = BLL.Zones.GetById(EnvironmentContext.System, context.Zone.ID, CacheBehavior.Default, CacheAccess.Read);
                foreach (var item in Zone.AcmeAuthorizationChallenges("http-01"))
                {
                    if (item.Token == Path)
                    {
                        response.StatusCode = HttpStatusCode.OK;
                        response.ContentType = "text/plain";
                        var Buffer = global::System.Text.Encoding.ASCII.GetBytes(item.KeyAuthorization);
                        response.OutputStream.Write(Buffer, 0, Buffer.Length);

                        LogManager.Write(LogLevel.Debug,
                            "Let's encrypt acme response writed (VirtualHost={0}).",
                            Zone.VirtualHost
                        );

                        return;
                    }
                }

                // NO MATCH FOUND
                LogManager.Write(LogLevel.Debug,
                    "Let's encrypt acme response REJECT (VirtualHost={0}).",
                    Zone.VirtualHost
                );
            }

            // We do catch all request...
            this.ShowError(HttpStatusCode.BadRequest, response);
        }
    }
}
