/*
 * Redirects a GET on "/svc2/launch/<guid>…" to "svc2/app/<guid>" and needs no session. The first
 * 36 characters after the prefix must parse as a non-empty GUID, and anything after them is
 * ignored. Other methods get 405 and malformed IDs 400, each followed by a short plain-text
 * message.
 */
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.WebServer;
using System;
using System.IO;
using System.Net;

namespace Galdezo.Server.BLL.WebHandlers.Server
{
    public class Launch : RequestHandler
    {
        public override bool Dynamic { get { return true; } } // Do not allow caching

        public Launch() : base("/svc2/launch/")
        {
            Session = false;
        }
        public override bool Match(string path)
        {
            if (this.path.Length > path.Length) return false;
            return String.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
        }

        protected override void HandleRequest(global::Galdezo.WebServer.HttpContext httpContext, EnvironmentContext context)
        {
            var Request = httpContext.Request;
            var Response = httpContext.Response;

            if (Request.Method != "GET")
            {
                ShowError(HttpStatusCode.MethodNotAllowed, Response);
                using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
                {
                    Writer.Write("Method not allowed");
                }
                return;
            }

            // Unlike the content handlers, the prefix is cut before unescaping; e.g.
            // "/svc2/launch/<guid>/x" keeps the GUID and drops "/x".
            string Path = global::System.Uri.UnescapeDataString(Request.Url.AbsolutePath.Substring(this.path.Length));
            Guid ApplicationID = Guid.Empty;
            // The length test runs first so Substring(0, 36) cannot throw; 36 is the length of a
            // hyphenated GUID.
            if (
                !(
                    Path.Length >= 36 &&
                    Guid.TryParse(Path.Substring(0, 36), out ApplicationID) &&
                    ApplicationID != Guid.Empty
                )
            )
            {
                ShowError(HttpStatusCode.BadRequest, Response);
                using (StreamWriter Writer = new StreamWriter(Response.OutputStream))
                {
                    Writer.Write("Invalid request");
                }
                return;
            }

            // The GUID is re-formatted with ToString, so braces or letter case from the request do
            // not carry into the location.
            Response.Redirect("svc2/app/" + ApplicationID.ToString());
        }
    }
}
