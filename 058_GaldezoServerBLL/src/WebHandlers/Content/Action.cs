/*
 * Streams the content built from an action to an authenticated device. The request must be a GET
 * from a device token, and the path after "/svc2/content/action/" must be a non-empty GUID. The
 * action is loaded under the elevated current context and converted with ToContent. Its stream is
 * copied into the response as an attachment, a matching If-Modified-Since gives 304, and a null
 * stream gives 204. Every failure is thrown as an exception and reported as a JSON fault body with
 * status 200, and the response is closed in finally.
 */
using System;
using System.IO;
using System.Net;

using Galdezo.WebServer;
using Galdezo.API.Server.V2;
using Galdezo.Rest;
using Galdezo.Json;
using Galdezo.Cache;


namespace Galdezo.Server.BLL.WebHandlers.Content
{
    public class Action : RequestHandler
    {
        public override bool Dynamic { get { return true; } } // Do not allow caching

        public override bool Match(string path) {
            if (this.path.Length > path.Length) return false;
            return String.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
        }

        public Action() : base("/svc2/content/action/")
        {
            this.SessionCookie = true;
        }

        protected override void HandleRequest(HttpContext httpContext, EnvironmentContext deviceContext)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;
            try
            {
                // Check what we do
                if (request.Method != "GET") throw new FaultException(FaultCode.InvalidMethod);

                // If we do not have an session -> access denied
                if (deviceContext == null || deviceContext.Token == null) throw new FaultException(FaultCode.NoSession);

                // Currently we allow contents only for devices
                if ((deviceContext.Token as AccessTokenDevice) == null) throw new FaultException(FaultCode.AccessDenied);

                // The path is unescaped before the prefix is cut off; a trailing slash or an extra
                // segment after the GUID makes TryParse fail, which raises InvalidMethod rather
                // than NotFound.
                string Path = global::System.Uri.UnescapeDataString(request.Url.AbsolutePath).Substring(this.path.Length);
                Guid actionID = Guid.Empty;
                if (Guid.TryParse(Path, out actionID) == false || actionID == Guid.Empty) throw new FaultException(FaultCode.InvalidMethod);

                // The lookup goes through the elevated form of EnvironmentContext.Current, not
                // through deviceContext; the device token is checked above only for its type.
                var action = Entities.Get<BLL.Action>((EnvironmentContext)EnvironmentContext.Current.Elevated, actionID,
                    CacheBehavior.Fresh, CacheAccess.Read);

                // ID is not a Content ID
                if (action == null) throw new FaultException(FaultCode.NotFound);

                // Process request
                var content = action.ToContent(null);
                if (content == null) throw new FaultException(FaultCode.NotFound);

                // 304 Not modified
                try
                {
                    DateTime modified = content.LastModified;
                    // The header and the comparison both use the RFC 1123 "R" form, which keeps
                    // whole seconds only. A LastModified of 12:00:00.750 is sent as 12:00:00, so a
                    // client echoing that header back compares equal.
                    string dateTime = content.LastModified.ToString("R");
                    response.Headers["Last-Modified"] = dateTime;
                    string _ifModified = request.Headers["If-Modified-Since"];
                    if (_ifModified != null)
                    {
                        // An If-Modified-Since that DateTime.Parse cannot read throws, and the
                        // empty catch below swallows it, so the content is served in full instead
                        // of 304.
                        if (DateTime.Parse(dateTime).CompareTo(DateTime.Parse(_ifModified)) == 0)
                        {
                            response.StatusCode = HttpStatusCode.NotModified;
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Prepare file name
                string fileName = content.FileName;

                // Fill response header
                response.ContentType = content.ContentType ?? (string.IsNullOrEmpty(fileName) ? "application/octet-stream" : MimeTypes.GetMime(fileName).Type);
                // The length and headers are set before the stream is requested, so they are
                // already in place when the null-stream branch answers 204.
                response.ContentLength64 = content.Length;
                // The disposition is always "attachment"; the filename parameter is added only
                // when FileName is non-null.
                response.Headers["Content-Disposition"] = "attachment" + (fileName != null ? $"; filename=\"{fileName}\"" : "");

                // Request stream
                Stream stream = content.GetStream(null);

                // If we do not have data -> http no content
                if (stream == null)
                {
                    response.StatusCode = HttpStatusCode.NoContent;
                    return;
                }

                // Return OK status
                response.StatusCode = HttpStatusCode.OK;

                // Copy stream => response.body
                using (stream)
                {
                    // The using disposes the content stream after the copy; the response itself is
                    // closed in finally.
                    stream.CopyTo(response.OutputStream);
                }
                return;
            }
            catch (Exception exc) {
                // Any exception, including the FaultExceptions thrown above, becomes a
                // ResponseBase fault with status 200, so clients read the error from the JSON body
                // rather than from the HTTP status.
                ResponseBase Response = new ResponseBase();
                Response.fault = new ResponseFault(exc);

                response.ContentType = "application/json";
                response.StatusCode = HttpStatusCode.OK;
                JsonSerializer.ToStream<ResponseBase>(Response, response.OutputStream);
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so a broken connection cannot raise a new
                    // exception out of finally.
                    response.Close();
                }
                catch
                {
                }
            }
        }
    }
}
