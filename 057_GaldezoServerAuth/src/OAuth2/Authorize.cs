/*
 * Handles a GET authorization request. It reads and checks the query parameters under the system
 * environment scope, then leaves by one of three routes. If the request already carries a
 * workspace access token, it builds an authorization response and either redirects to that
 * response's URL or, for a trusted form_post source, renders auth.html with selected result
 * parameters. Otherwise prompt=none requests are sent back with prompt=none, and every other
 * request is redirected to sign-in.html with a copy of the query plus extra fetch flags. Any
 * exception renders an error page, and the finally block closes the response.
 */
using Galdezo.Cache;
using Galdezo.Jwt;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using Galdezo.WebServer;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace Galdezo.Server.Auth.OAuth2 {
	public class Authorize : BLL.RequestHandler {

		/// <summary>
		/// constructor
		/// </summary>
		public Authorize() : base( "Authorize" ) { SessionCookie = true; }

		/// <summary>
		/// Handles the IResourceHandlr callback.
		/// </summary>
		/// <param name="httpContext">Will contain the full context of teh request.</param>
		/// <param name="context">Are the current context of the users token if found.</param>
		protected override void HandleRequest( HttpContext httpContext, EnvironmentContext context ) {
			HttpRequest request = httpContext.Request;
			HttpResponse response = httpContext.Response;

			try {
				if (request.Method != "GET") {
					throw new OAuth2InvalidRequestException( "Method not supported." );
				}
				// Parameter checks and lookups run under the system context rather than the
				// caller's token context. The scope is disposed on every exit, including the early
				// returns and throws.
				using ( new EnvironmentScope( EnvironmentContext.System ) ) {

					string clientIdString = request.QueryString["client_id"] ?? throw new OAuth2MissingParameterException("client_id");
					string responseType = request.QueryString["response_type"] ?? throw new OAuth2MissingParameterException("response_type");
					string responseMode = request.QueryString["response_mode"] ?? "";
					string scope = request.QueryString["scope"] ?? throw new OAuth2MissingParameterException("scope");
					string nonce = request.QueryString["nonce"];
					string state = request.QueryString["state"];
					string redirectUri = request.QueryString["redirect_uri"];
					string sourceUri = request.QueryString["source_uri"];
					string prompt = request.QueryString["prompt"];
					string codeChallenge = request.QueryString["code_challenge"];
					string codeChallengeMethod = request.QueryString["code_challenge_method"];

					// client_id must parse as a GUID and also appear in
					// AuthorizationFlow.KnownGuids, so a well-formed GUID that is not listed is
					// rejected in the same way as text that does not parse.
					if (!(Guid.TryParse(clientIdString, out Guid clientId) && AuthorizationFlow.KnownGuids.Contains(clientId)) ) {
						throw new OAuth2UnauthorizedClient(string.Format("client_id '{0}' is not a valid client id.",clientIdString));
					}
					// A null or empty prompt is accepted and later leads to the sign-in redirect.
					// The comparison is case-sensitive, so a value such as "None" is rejected.
					if ( ! string.IsNullOrEmpty( prompt ) && ! string.Equals( prompt, "none" ) && ! string.Equals( prompt, "login" ) ) {
						throw new OAuth2InvalidRequestException( "prompt value not valid, only 'none' or 'login' are accepted or not specified for dynamic/default switch." );
					}
					if ( string.IsNullOrEmpty( redirectUri ) ) {
						if ( responseMode?.Equals( "form_post" ) == true ) {
							// For handling cross origin from react we use form_post. But here we do not know the origin and therefore we redirect to the form_post auth.html interface hosted on each server.
							redirectUri = "/auth.html"; // The default page for token_post forwards.
						}
						else {
							throw new OAuth2InvalidRequestException("redirect_uri");
						}
					}

					// Clone the query to add headers not provided explicitly:
					NameValueCollection queryString = new NameValueCollection(request.QueryString); // This new object allows us to edit without breaking anything else.
					
					// Grap some headers (pontential none)
					string secFetchDest = request.Headers["Sec-Fetch-Dest"];
					string secFetchMode = request.Headers["Sec-Fetch-Mode"];
					if(!string.IsNullOrEmpty(secFetchDest) && string.Equals(secFetchDest,"empty") || string.Equals(secFetchDest,"document",StringComparison.OrdinalIgnoreCase))
						queryString[ "LQT-sec-fetch-dest" ] = "empty";
					if ( ! string.IsNullOrEmpty( secFetchMode ) )
						queryString[ "LQT-sec-fetch-mode" ] = secFetchMode;

					// Only an AccessTokenWorkspace token counts as an existing session. A null
					// context or any other token type goes on to the CORS checks and the sign-in
					// redirect.
					if ( context?.Token is AccessTokenWorkspace ) {
						// Valid http only SSO cookie found, use this and redirect:
						AuthorizeResponse authorizeResponse = AuthorizationFlow.BuildAuthorizeResponse( httpContext, context, new AuthorizeRequest() { clientId = clientIdString, redirectUri = redirectUri, sourceUri = sourceUri, nonce = nonce, scope = scope, state = state, responseType = responseType, responseMode = responseMode, codeChallenge=codeChallenge, codeChallengeMethod=codeChallengeMethod }, context.Zone, context.User, null, null, null, false );
						// An empty session id means no session was produced. In that case the code
						// does not return here and falls through to the normal sign-in path.
						if ( !authorizeResponse.sessionId.Equals( Guid.Empty ) ) {
							if ( responseMode?.Equals( "form_post" ) == true && BLL.RequestHandler.IsTrustedAuthCorsRequest(httpContext, context, sourceUri)) {
								Dictionary<string, object> args = new Dictionary<string, object>();
								// Takes the text after the last '?' and keeps only the listed
								// keys, unescaped. For example, "cb?code=a%20b&foo=1&state=s"
								// gives code "a b" and state "s", and foo is dropped. If an
								// allowed key appears twice, Add throws and the request ends on
								// the error page.
								foreach(string kv in authorizeResponse.url.Split('?').Last().Split('&')) {
									if(kv.Length == 0) {
										continue;
									}
									// The split is limited to two parts, so a value that itself
									// contains '=' stays whole.
									string[] kv2 = kv.Split(new char[] { '=' }, 2);
									if( kv2.Length == 2 ) {										
										string key = Uri.UnescapeDataString(kv2[0]);
										if ( key == "code" || key == "session_state" || key == "id_token" || key == "access_token" || key == "state" )
											args.Add( key, Uri.UnescapeDataString( kv2[ 1 ] ) );
									}
								}
								httpContext.TemplateRequest("auth.html", new Dictionary<string, object>() { { "queryDictionaryItems", args }, { "sourceUri", sourceUri } } );
							}
							else {
								response.StatusCode = HttpStatusCode.Found;
								response.RedirectLocation = authorizeResponse.url;
							}
							return;
						}
					}

					// This trust check uses redirectUri, while the existing-session branch checked
					// sourceUri.
					bool isTrustedCORS = BLL.RequestHandler.IsTrustedAuthCorsRequest(httpContext, context, redirectUri);
					// An untrusted request may continue only in form_post mode.
					if ( !isTrustedCORS ) {
						if ( !( responseMode?.Equals( "form_post" ) == true ) ) {
							throw new OAuth2UnauthorizedClient("Origin header is not valid or the redirect_uri is not allowed, supporting zone requests or redirect through the queried system.");
						}
					}

					if ( prompt?.Equals( "none" ) == true ) {
						if ( ! isTrustedCORS ) {
							// Only Galdezo.Server.Utility Auth.html can complete such request, to allow iframe non-intervening check for active tokens.
							throw new OAuth2InvalidRequestException( "prompt=none is not allowed on untrusted contexts or uris." );
						}
						// responseMode defaults to "" when the parameter is absent, so it is not
						// null here.
						if( responseMode.Equals( "form_post" ) ) {
							response.StatusCode = HttpStatusCode.Found;
							response.RedirectLocation = "/auth.html?redirect_uri=" + Uri.EscapeDataString( redirectUri ) + "&prompt=none";
							return;
						}
						else {
							response.StatusCode = HttpStatusCode.Found;
							response.RedirectLocation = string.Concat(redirectUri, (redirectUri.IndexOf('?') == -1 ? '?' : '&').ToString(), "prompt=none");
							return;
						}
					}

					if( isTrustedCORS ) {
						queryString["LQT-sec-fetch-site"] = "empty";
					}
					response.StatusCode = HttpStatusCode.Found;
					// The location is relative, so it resolves against the current request path.
					// The cloned query, including the added flags, is serialized onto it.
					response.RedirectLocation = "sign-in.html?" + HttpQuery.Create(queryString);
				}
				return;
			}
			catch ( Exception ex ) {
				// Every failure, including OAuth2 exceptions, renders a local error page and does
				// not redirect back to the client.
				ShowErrorPage( httpContext, ex );
				return;
			}
			finally {
				// Errors while closing are swallowed so they cannot replace the response or error
				// that has already been produced.
				try {
					response.Close();
				}
				catch { }
			}
		}
	}
}
