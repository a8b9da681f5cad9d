/*
 * Completes a sign-in by turning a federated-state token and a client secret into an authorization
 * redirect. Parameters come from the query string on GET or from the form body on POST. The zone
 * is resolved from the request host, the token is parsed by that zone, and its claims are
 * deserialized into a Begin.Request. That request, with the user found from the secret, feeds
 * AuthorizationFlow.BuildAuthorizeResponse. Errors are logged, and they become an error redirect
 * once the request is known, or a bare 400 before that.
 */
using Galdezo.Cache;
using Galdezo.Jwt;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;
using System;
using System.Collections.Specialized;
using System.Net;

namespace Galdezo.Server.Auth.Token {
	public class End : BLL.RequestHandler {

		/// <summary>
		/// constructor
		/// </summary>
		public End() : base( "End" ) { SessionCookie = true; }
		
		/// <summary>
		/// Handles the IResourceHandlr callback.
		/// </summary>
		/// <param name="httpContext">Will contain the full context of teh request.</param>
		/// <param name="context">Are the current context of the users token if found.</param>
		protected override void HandleRequest( HttpContext httpContext, EnvironmentContext context ) {
			HttpRequest request = httpContext.Request;
			HttpResponse response = httpContext.Response;
			Zone zone = null;
			// This is assigned only after the token checks pass. The catch block uses its null
			// state to choose between a 400 and an error redirect.
			Begin.Request redirectSignInRequest = null;

			try {
				using ( new EnvironmentScope( EnvironmentContext.System ) ) {

					string accesToken = null;
					string clientSecret = null;
					string state = null;
					string nonce = null;

					if ( request.Method == "GET" ) {
						accesToken = request.QueryString["access_token"];
						clientSecret = request.QueryString["client_secret"];
						state = request.QueryString["state"];
						nonce = request.QueryString["nonce"];
					}
					else if ( request.Method == "POST" ) {
						// Reads the body synchronously by blocking on the async parser. The input
						// stream can be read only once.
						NameValueCollection bodyQuery = HttpQuery.ParseAsync(request.InputStream).GetAwaiter().GetResult();
						accesToken = bodyQuery["access_token"];
						clientSecret = bodyQuery["client_secret"];
						state = bodyQuery["state"];
						nonce = bodyQuery["nonce"];
					}
					else {
						throw new OAuth2InvalidRequestException( "Method not supported." );
					}

					// The zone is looked up by host name and may be served from a stale cache
					// entry.
					zone = Database.System.Zones.Resolve( request.Url.Host, CacheBehavior.Stale, CacheAccess.Read );
					if ( zone == null ) {
						throw new OAuth2Exception( OAuth2Exception.ERR_INVALID_GRANT, "Not a valid zone" );
					}
					if ( string.IsNullOrEmpty( accesToken ) ) {
						throw new OAuth2Exception( OAuth2Exception.ERR_INVALID_GRANT, "No token specified" );
					}
					JsonWebToken json = zone.Tokens.ParseJws( accesToken );
					if ( json == null ) {
						throw new OAuth2Exception( OAuth2Exception.ERR_INVALID_GRANT, "Not a valid request token" );
					}
					object tokenTypeObject;
					// The USER_TYPE claim must name FederatedState, matched case-insensitively. An
					// unknown name makes Enum.Parse throw, which also reaches the catch while the
					// request is still null and so produces a 400.
					if ( !( json.Claims.TryGetValue( ClaimTypes.USER_TYPE, out tokenTypeObject ) ) || (TokenType)System.Enum.Parse( typeof( TokenType ), tokenTypeObject.ToString(), true ) != TokenType.FederatedState ) {
						throw new OAuth2Exception( OAuth2Exception.ERR_INVALID_GRANT, "Not a valid request token" );
					}
					redirectSignInRequest = JsonSerializer.FromJSON<Begin.Request>( json.Claims );

					if ( !string.IsNullOrEmpty( state ) ) {
						// A non-empty state aborts with an exception built from state and nonce.
						// Because the request is already set, the catch turns this into an error
						// redirect.
						throw new OAuth2Exception( state, nonce );
					}

					if ( string.IsNullOrEmpty( clientSecret ) ) {
						throw new OAuth2Exception("no nonce","no new nonce specified");
					}

					// The username comes from the token claims, and the client secret is checked
					// as the authorization code for that user.
					User user = zone.IdentitySources.VerifyAuthorizationCode(redirectSignInRequest.username, clientSecret);
					AuthorizeResponse authorizeResponse = AuthorizationFlow.BuildAuthorizeResponse( httpContext, context, redirectSignInRequest, zone, user, null, redirectSignInRequest.username, null, true /* service login */ );
					// The session cookie is set only when a session exists. The redirect below
					// happens in either case.
					if ( !authorizeResponse.sessionId.Equals( Guid.Empty ) ) {
						// Set the HttpOnly <session-id> cookie used for FE web console:
						SessionHelper.SetCookie( authorizeResponse.sessionId, httpContext );
					}
					response.Redirect( authorizeResponse.url );
					return;
				}
			}
			catch(Exception ex) {
				// Capture Exception and add to log:
				LogManager.Write(LogLevel.Error, ex.ToString());
				if ( redirectSignInRequest == null ) {
					response.StatusCode = HttpStatusCode.BadRequest; // In this case there is no way to reference the redirect.
					return;
				}
				// Builds the error redirect from the original sign-in request so the failure is
				// reported to the client's redirect target.
				AuthorizeResponse authorizeResponse = AuthorizationFlow.BuildErrorRedirect(httpContext, redirectSignInRequest, context, ex);
				response.Redirect( authorizeResponse.url );
				return;
			}
			finally {
				try {
					response.Close();
				}
				catch {
				}
			}
		}
	}
}
