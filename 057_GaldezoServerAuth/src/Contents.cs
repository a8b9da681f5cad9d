/*
 * Serves a stored content item or identity-source icon by GUID over GET, with open CORS headers.
 * The GUID is taken from the URL after the handler's path prefix. A zone setting whose "uid"
 * matches it selects the zone content with that ID, and the zone's identity sources are then
 * scanned for a matching icon. If-Modified-Since equal to the item's Last-Modified gives 304;
 * otherwise headers and body are streamed. Errors produce a 500 with an OAuth2Error body, and the
 * response is always closed.
 */
using System;
using System.IO;
using System.Net;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

namespace Galdezo.Server.Auth
{
	public class Contents : BLL.RequestHandler
	{
		public override bool Dynamic => true;

		public override bool Match(string path)
		{
			// Case-insensitive prefix match on the request path; a path shorter than the prefix is
			// rejected before Substring could throw.
			return this.path.Length > path.Length ? false : string.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
		}

		public Contents() : base("/api/auth/contents") { }

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
		{
			HttpRequest request = httpContext.Request;
			HttpResponse outputResponse = httpContext.Response;

			try
			{
				outputResponse.Headers.Add("Access-Control-Allow-Origin", "*");
				outputResponse.Headers.Add("Access-Control-Allow-Methods", "GET,HEAD,OPTIONS");
				outputResponse.Headers.Add("Access-Control-Allow-Headers", "*");

				if (request.Method.Equals("OPTIONS", System.StringComparison.OrdinalIgnoreCase))
				{
					outputResponse.StatusCode = HttpStatusCode.OK;
					return;
				}

				if (request.Method != "GET")
					throw new OAuth2InvalidRequestException("This request supports GET only.");

				string contentId = Uri.UnescapeDataString(request.Url.AbsolutePath).Substring(this.path.Length);
				Guid guid = Guid.Empty;

				// A GUID that does not parse, or parses to Guid.Empty, yields 400 without touching
				// the zone.
				if (!Guid.TryParse(contentId, out guid) || guid == Guid.Empty) {
					this.ShowError(HttpStatusCode.BadRequest, outputResponse);
					return;
				}

				IRestStreamProvider content = null;

				using (new EnvironmentScope(EnvironmentContext.System))
				{
					Zone zone = context?.Zone;

					if (zone == null)
						throw new OAuth2Exception("ServerError", "No active zone.");

					foreach (Setting setting in Settings.GetSettings(context))
					{
						RestEntry entry;

						if (setting.Value is RestEntry)
						{
							entry = (RestEntry)setting.Value;

							if (entry.TryGetValue("uid", out object id) && String.Equals(id.ToString(), guid.ToString(), StringComparison.OrdinalIgnoreCase))
							{
								content = zone.Contents.Get(guid);
								break;
							}
						}
					}

					// This loop runs even after a settings match, so an icon with the same ID
					// replaces content found above.
					foreach (IdentitySource source in zone.IdentitySources.List())
					{
						if (source.Icon != null)
						{
							if (source.Icon.ID.Equals(guid))
							{
								content = source.Icon;
								break;
							}
						}
					}
				}

				if (content == null) {
					ShowError(HttpStatusCode.NotFound, outputResponse);
					return;
				}

				try
				{
					DateTime lastModified = content.LastModified;
					// Formatting with "R" (RFC 1123) drops sub-second precision, and the value is
					// parsed back so the comparison below is made at whole seconds. Only an exact
					// match gives 304, not an older or newer date.
					String lastModifiedString = content.LastModified.ToString("R");

					outputResponse.Headers["Last-Modified"] = lastModifiedString;

					// A malformed If-Modified-Since makes DateTime.Parse throw; the empty catch
					// then skips the check and the full content is sent.
					String ifModifiedString = request.Headers["If-Modified-Since"];
					if (ifModifiedString != null)
					{
						if (DateTime.Parse(lastModifiedString).CompareTo(DateTime.Parse(ifModifiedString)) == 0)
						{
							outputResponse.StatusCode = HttpStatusCode.NotModified;
							return;
						}
					}
				}
				catch (Exception)
				{ }

				string fileName = content.FileName;

				using (Stream stream = content.GetStream(null))
				{
					// Content type falls back from the item's own type, to one looked up from the
					// file name, to application/octet-stream.
					outputResponse.ContentType = content.ContentType ?? (!string.IsNullOrEmpty(fileName) ? MimeTypes.GetMime(fileName).Type : "application/octet-stream");
					outputResponse.ContentLength64 = content.Length;
					outputResponse.Headers["Content-Disposition"] = "inline" + (fileName != null ? "; filename=\"" + fileName + "\"" : "");

					// A null stream or zero length gives 204, with the headers above already set.
					if (stream == null || content.Length == 0) {
						outputResponse.StatusCode = HttpStatusCode.NoContent;
					}
					else {
						outputResponse.StatusCode = HttpStatusCode.OK;
						stream.CopyTo(outputResponse.OutputStream);
					}
				}
			}
			catch (Exception ex) {
				OAuth2Error oe = new OAuth2Error(ex);
				outputResponse.ContentType = "application/json";
				outputResponse.StatusCode = HttpStatusCode.InternalServerError;
				JsonSerializer.ToStream(oe, outputResponse.OutputStream);
			}
			finally {
				try {
					outputResponse.Close();
				}
				catch {
					// ignored
				}
			}
		}
	}
}
