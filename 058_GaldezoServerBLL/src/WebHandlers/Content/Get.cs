/*
 * Serves stored content of the device's zone by GUID to authenticated devices over GET. Each
 * rejected check maps to its own HTTP status: wrong method 405, no session 401, non-device token
 * 403, and a bad ID or unknown content 404. After an If-Modified-Since check that can answer 304,
 * "redire=true" may give a 307 to direct storage. That needs storage direct access set to Agent or
 * All and a device agent of at least version 1.0.45. Otherwise the stream is copied into the
 * response as an attachment, or 204 comes back for a missing stream or zero size; unexpected
 * exceptions give a 503 error.
 */
using System;
using System.IO;
using System.Net;

using Galdezo.WebServer;
using Galdezo.API.Server.V2;
using Version = System.Version;
using Galdezo.Rest;
using Galdezo.Json;
using Galdezo.Cache;
using Galdezo.Logger;


namespace Galdezo.Server.BLL.WebHandlers.Content
{
    public class Get : RequestHandler
    {
        public override bool Dynamic { get { return true; } } // Do not allow caching
        public override bool Match(string path)
        {
            if (this.path.Length > path.Length) return false;
            return String.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
        }

        public Get() : base("/svc2/content/")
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
                if (request.Method != "GET")
                {
                    ShowError(HttpStatusCode.MethodNotAllowed, response);
                    return;
                }

                // If we do not have an session -> access denied
                if (deviceContext == null || deviceContext.Token == null)
                {
                    ShowError(HttpStatusCode.Unauthorized, response);
                    return;
                }

                // Currently we allow contents only for devices
                if ((deviceContext.Token as AccessTokenDevice) == null)
                {
                    ShowError(HttpStatusCode.Forbidden, response);
                    return;
                }

                Zone zone = deviceContext.Zone;

                // Unescaped before the prefix is cut; Guid.TryParse accepts the hyphenated, plain
                // 32-digit and braced forms, and anything else, or the all-zero GUID, gives 404.
                string Path = global::System.Uri.UnescapeDataString(request.Url.AbsolutePath).Substring(this.path.Length);
                Guid id = Guid.Empty;
                if (Guid.TryParse(Path, out id) == false || id == Guid.Empty)
                {
                    ShowError(HttpStatusCode.NotFound, response);
                    return;
                }

                // Process request
                var content = zone.Contents.Get(id, CacheBehavior.Fresh, CacheAccess.Read);
                if (content == null)
                {
                    ShowError(HttpStatusCode.NotFound, response);
                    return;
                }

                // 304 Not modified
                try
                {
                    DateTime modified = content.Modified;
                    string dateTime = content.Modified.ToString("R");
                    // The header and the comparison both use the "R" format, which keeps whole
                    // seconds, so a client echoing the header back gets an exact match and 304.
                    response.Headers["Last-Modified"] = dateTime;
                    string _ifModified = request.Headers["If-Modified-Since"];
                    if (_ifModified != null)
                    {
                        // An unparsable If-Modified-Since throws here and is swallowed by the
                        // empty catch, so the request continues to a full response.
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

                // If allow direct access
                if (String.Equals(request.QueryString["redire"], "true")) {
                    if (Database.Storage.DirectAccess == DirectStorageAccess.Agent || Database.Storage.DirectAccess == DirectStorageAccess.All) {
                        // A missing device, agent or version yields null, and a null Version
                        // compares below any Version, so no redirect happens. Comparison is by
                        // component: agent 1.0.9 is below 1.0.45 because build 9 < 45.
                        if (deviceContext.Device?.Agent?.Version >= minGetDirectVersion) {

                            // 307 makes the client repeat the same GET at the storage location
                            // returned for this ID.
                            response.StatusCode = HttpStatusCode.TemporaryRedirect;
                            response.RedirectLocation = Database.Storage.GetDirectAccessPath(id);
                            return;
                        }
                    }
                }

                // Request stream
                Stream stream = content.Open();

                // Prepare file name
                string fileName = content.Filename;

                // Fill response header
                response.ContentType = content.ContentType ?? (string.IsNullOrEmpty(fileName) ? "application/octet-stream" : MimeTypes.GetMime(fileName).Type);
                response.ContentLength64 = content.Size;
                response.Headers["Content-Disposition"] = "attachment" + (fileName != null ? $"; filename=\"{fileName}\"" : "");

                // When we do not have content specified in destination storange
                if (stream == null || content.Size == 0)
                {
                    // Both a null stream and a zero Size give 204, after the length and
                    // disposition headers have already been set.
                    response.StatusCode = HttpStatusCode.NoContent;
                    return;
                }

                // Return OK status
                response.StatusCode = HttpStatusCode.OK;
                // The cast throws InvalidCastException if the content does not implement
                // IRestStreamProvider; the outer catch turns that into 503.
                response.AllowCompression = ((Galdezo.Rest.IRestStreamProvider)content).AllowCompression;

                // Copy stream => response.body
                using (stream)
                {
                    stream.CopyTo(response.OutputStream);
                }
                return;
            }
            catch (Exception exc)
            {
                // Because the try returns after ShowError, the error is logged only when ShowError
                // itself throws.
                try
                {
                    ShowError(HttpStatusCode.ServiceUnavailable, response);
                    return;
                }
                catch {

                }
                LogManager.Write(LogLevel.Error, exc);
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so finally cannot throw.
                    response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lowest agent version allowed to take the direct-storage redirect.
        /// </summary>
        private static readonly Version minGetDirectVersion = new Version("1.0.45");
    }
}
