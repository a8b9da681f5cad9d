/*
 * Serves agent installer files over GET. The request host selects the zone, and the path after
 * this handler's prefix must parse as the agent Guid. The agent is then looked up inside an
 * environment scope for that zone, and its stream is copied out as an attachment, or 204 is
 * returned when there is nothing to send. Failures become a logged 503, and the response is closed
 * in every case.
 */
using Galdezo.Logger;
using Galdezo.WebServer;
using System;
using System.Net;

namespace Galdezo.Server.BLL.WebHandlers.Agent
{
	public class Installers : RequestHandler
	{
		public override bool Dynamic => true;

		/// <summary>
		/// This is a case-insensitive prefix test, so any path that starts with the handler's path
		/// matches. A shorter path is rejected first so that Substring cannot throw.
		/// </summary>
		public override bool Match(string path)
		{
			if (this.path.Length > path.Length)
				return false;
			return string.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
		}

		public Installers() : base(typeof(Installers).Name)
		{
			this.SessionCookie = false;
		}

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext deviceContext)
		{
			var httpRequest = httpContext.Request;
			var httpResponse = httpContext.Response;
			try
			{
				if (httpRequest.Method != "GET")
				{
					ShowError(HttpStatusCode.MethodNotAllowed, httpResponse);
					return;
				}

				var zone = Database.System.Zones.Resolve(httpRequest.Url.Host, Cache.CacheBehavior.Valid);
				// Whatever follows the prefix must be exactly a Guid, so an extra segment or a
				// trailing slash makes parsing fail and gives 404.
				if (zone == null || !Guid.TryParse(httpRequest.Url.AbsolutePath.Substring(path.Length), out Guid agentId))
				{
					ShowError(HttpStatusCode.NotFound, httpResponse);
					return;
				}
				using (new EnvironmentScope(EnvironmentContextToken.Create(zone, Database.Server, null)))
				{
					var agent = zone.Agents.Get(agentId, Cache.CacheBehavior.Valid);
					if (agent == null)
					{
						ShowError(HttpStatusCode.NotFound, httpResponse);
						return;
					}
					var stream = agent.GetStream();
					var fileName = agent.FileName;
					// The content type falls back from the agent's stored type, to one guessed
					// from the file name, to application/octet-stream.
					httpResponse.ContentType = agent.ContentType ?? (!string.IsNullOrEmpty(fileName) ? MimeTypes.GetMime(fileName).Type : "application/octet-stream");
					httpResponse.ContentLength64 = agent.Length;
					httpResponse.Headers["Content-Disposition"] = "attachment" + (fileName != null ? "; filename=\"" + fileName + "\"" : "");
					if (stream == null || agent.Length == 0L)
						httpResponse.StatusCode = HttpStatusCode.NoContent;
					else
					{
						httpResponse.StatusCode = HttpStatusCode.OK;
						// Compression is turned off so the body matches the Content-Length set
						// from agent.Length.
						httpResponse.AllowCompression = false;
						using (stream)
							stream.CopyTo(httpResponse.OutputStream);
					}
				}
			}
			catch (Exception ex)
			{
				// ShowError is guarded so that the exception is still logged if writing the error
				// fails.
				try { ShowError(HttpStatusCode.ServiceUnavailable, httpResponse); } catch { }
				LogManager.Write(LogLevel.Error, ex);
			}
			finally
			{
				try { httpResponse.Close(); } catch { }
			}
		}
	}
}
