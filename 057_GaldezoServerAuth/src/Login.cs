/*
 * Handles a JSON username/password login POST. After the CORS and method checks it requires
 * username and response_type, authenticates through the zone's identity sources and builds an
 * authorize response. It sets a session cookie when one was issued and writes the response as
 * JSON. Any exception becomes a 500 with an OAuth2Error body, and the response is closed
 * afterwards.
 */
using System;
using System.Net;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

namespace Galdezo.Server.Auth
{
	public class Login : BLL.RequestHandler
	{
		public Login() : base("/api/auth/login") { SessionCookie = true; }

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
		{
			HttpRequest request = httpContext.Request;
			HttpResponse outputResponse = httpContext.Response;

			try
			{
				if (!HandleAuthCorsRequest(httpContext, context, null, null))
					return;

				if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
				{
					outputResponse.StatusCode = HttpStatusCode.OK;
					return;
				}

				if (request.Method != "POST")
					throw new OAuth2InvalidRequestException("Invalid method.");

				using (new EnvironmentScope(EnvironmentContext.System))
				{
					Zone zone = context?.Zone;

					if (zone == null)
						throw new OAuth2Exception("ServerError", "No active zone.");

					Request req = JsonSerializer.FromStream<Request>(request.InputStream);

					if (string.IsNullOrWhiteSpace(req.username))
						throw new OAuth2MissingParameterException("username");

					// Only username and response_type are checked for blanks here; the password is
					// passed on as received.
					if (string.IsNullOrWhiteSpace(req.responseType))
						throw new OAuth2MissingParameterException("response_type");

					User user = zone.IdentitySources.Authenticate(AuthenticationMethod.Login, req.username, req.password, true);
					// The request object itself serves as the authorize request, since Request
					// extends AuthorizeRequest and the body carries the OAuth parameters alongside
					// the credentials.
					AuthorizeResponse orep = AuthorizationFlow.BuildAuthorizeResponse(httpContext, context, req, zone, user, null, req.username, req.password, true);
					// A cookie is set only when the response carries a session ID other than
					// Guid.Empty.
					if(!orep.sessionId.Equals(Guid.Empty))
						SessionHelper.SetCookie(orep.sessionId, httpContext);
					outputResponse.ContentType = "application/json";
					JsonSerializer.ToStream(orep, outputResponse.OutputStream);
				}
			}
			catch (Exception ex)
			{
				OAuth2Error oe = new OAuth2Error(ex);
				outputResponse.ContentType = "application/json";
				outputResponse.StatusCode = HttpStatusCode.InternalServerError;
				JsonSerializer.ToStream(oe, outputResponse.OutputStream);
			}
			finally
			{
				try
				{
					outputResponse.Close();
				}
				catch
				{
					// ignored
				}
			}
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		internal class Request : AuthorizeRequest
		{
			[JsonProperty(Required = true)]
			public string username;
			[JsonProperty(Required = true)]
			public string password;
		}
	}
}
