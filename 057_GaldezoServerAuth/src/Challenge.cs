/*
 * Completes a second authentication step for a session that already holds an access token. The
 * posted JSON "response" is checked by the identity source's authenticator. On acceptance an
 * authorize response is built from the original request, which is recovered from the token's
 * stored JSON. A session cookie may be set, and the result is written as JSON. Every failure,
 * including a rejected response, becomes a 500 with an OAuth2Error body, and the response is
 * closed on every path.
 */
using System;
using System.Net;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

namespace Galdezo.Server.Auth
{
	public class Challenge : BLL.RequestHandler
	{
		public Challenge() : base("/api/auth/challenge") { SessionCookie = true; }

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
		{
			HttpRequest request = httpContext.Request;
			HttpResponse outputResponse = httpContext.Response;

			try
			{
				// When the CORS helper returns false the handler stops here, and the finally block
				// still closes the response.
				if (!HandleAuthCorsRequest(httpContext, context, null, null))
					return;

				if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
				{
					outputResponse.StatusCode = HttpStatusCode.OK;
					return;
				}

				if (request.Method != "POST")
					throw new OAuth2InvalidRequestException("This request supports POST only.");

				using (new EnvironmentScope(EnvironmentContext.System))
				{
					AccessTokenAuthentication accessToken = context?.Token as AccessTokenAuthentication;

					if (accessToken == null)
						throw new OAuth2InvalidRequestException("No active session.");

					Zone zone = context.Zone;
					User user = context.User;
					Request req = JsonSerializer.FromStream<Request>(request.InputStream);
					IdentitySourceAuthenticator idpAuth = context.Authenticator;
					AuthorizeRequest oauthRequest = JsonSerializer.FromString<AuthorizeRequest>(accessToken.Request);
					Authenticator authenticator = idpAuth?.Authenticator;
					AuthenticatorResult result = AuthenticatorResult.Failed;

					// Decision order: a missing or disabled authenticator accepts outright. An
					// authenticator whose ID differs from the one recorded in the token fails,
					// unless the token's value is Guid.Empty. Only otherwise is the response
					// actually verified.
					if (authenticator == null)
						result = AuthenticatorResult.Accepted;
					else if (!authenticator.ID.Equals(accessToken.Authenticator) && !accessToken.Authenticator.Equals(Guid.Empty))
						result = AuthenticatorResult.Failed;
					else if (!authenticator.Enabled)
						result = AuthenticatorResult.Accepted;
					else {
						string state = accessToken.State;
						string username = $"{idpAuth.Prefix}{user.Name}{idpAuth.Suffix}";
						result = authenticator.Authenticate(username, req.response, ref state);
					}

					if (result == AuthenticatorResult.Accepted) {
						AuthorizeResponse orep = AuthorizationFlow.BuildAuthorizeResponse(httpContext, context, oauthRequest, zone, user, null, user?.Name, null, false);
						// A cookie is set only when the response carries a session ID other than
						// Guid.Empty.
						if (!orep.sessionId.Equals(Guid.Empty))
							SessionHelper.SetCookie(orep.sessionId, httpContext);
						outputResponse.ContentType = "application/json";
						JsonSerializer.ToStream(orep, outputResponse.OutputStream);
					}
					else
						throw new OAuth2Exception("invalid_request", "Invalid username/password.");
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

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class Request
		{
			[JsonProperty(Required = true)]
			public string response;
		}
	}
}
