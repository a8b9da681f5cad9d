/*
 * Implements the OAuth2 token endpoint: after CORS and preflight handling, it reads parameters
 * from a form-encoded POST body or the query string, branches on grant_type and writes a JSON
 * TokenResponse. Each grant branch checks client_id against AuthorizationFlow.KnownGuids, resolves
 * or creates a Session in the request's Zone, and has zone.Tokens mint access, refresh and
 * optional ID tokens for that session. Any exception raised along the way, including the OAuth2
 * exceptions thrown for bad input, becomes a serialized OAuth2Error with status 500, and the
 * response is closed in every case.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

namespace Galdezo.Server.Auth.OAuth2
{
	public class Token : BLL.RequestHandler
	{
		/// <summary>
		/// Body of a successful response; null fields are left out of the JSON, so id_token only
		/// appears when the requested scope led to one being minted.
		/// </summary>
		internal class TokenResponse
		{
			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public string access_token;

			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public string token_type;

			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public string refresh_token;

			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public string id_token;

			/// <summary>
			/// Nullable so it can be dropped like the strings, though every branch here sets it to
			/// AuthorizationFlow.TokenLifetimeSeconds.
			/// </summary>
			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			public int? expires_in;
		}

		public Token()
			: base("")
		{
		}

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
		{
			HttpRequest req  = httpContext.Request;
			HttpResponse resp = httpContext.Response;
			try
			{
				// The CORS helper decides whether processing continues; when it returns false the
				// handler stops here, and the finally block still closes the response.
				if (!HandleAuthCorsRequest(httpContext, context, "Origin", "Access-Control-Request-Method"))
				{
					return;
				}

				// Preflight requests end with 200 right after CORS handling, before any zone or
				// parameter checks.
				if (req.Method == "OPTIONS")
				{
					resp.StatusCode = HttpStatusCode.OK;
					return;
				}

				// All grant processing runs inside an EnvironmentScope for
				// EnvironmentContext.System for the duration of this using block.
				using (new EnvironmentScope(EnvironmentContext.System))
				{
					// A null context and a context without a Zone are both reported as
					// server_error.
					Zone zone = context?.Zone;
					if (zone == null)
					{
						throw new OAuth2Exception("server_error", "Invalid Zone");
					}

					NameValueCollection parameters;
					var bPost = false;
					TokenResponse tokenResponse = null;
					if (req.Method.Equals("POST"))
					{
						bPost = true;
						// The Content-Type must equal the form type exactly, ignoring case, so a
						// value with a suffix such as "application/x-www-form-urlencoded;
						// charset=utf-8" is rejected.
						if (!"application/x-www-form-urlencoded".Equals(req.ContentType, StringComparison.OrdinalIgnoreCase))
						{
							throw new OAuth2InvalidRequestException(string.Format("Unexpected Content-Type '{0}'", req.ContentType));
						}

						// The asynchronous body parser is waited on synchronously because
						// HandleRequest itself is synchronous.
						parameters = HttpQuery.ParseAsync(req.InputStream).GetAwaiter().GetResult();
					}
					else
					{
						// Non-POST requests read the query string, but every grant branch below
						// rejects them with Invalid HTTP Method, so a non-POST request can only
						// end in an error.
						parameters = req.QueryString;
					}

					string grantType = parameters["grant_type"] ?? throw new OAuth2MissingParameterException("grant_type");
					// Scopes are parsed once here and used by every branch to decide whether an
					// id_token is issued.
					HashSet<string> scope = AuthorizationFlow.ParseScopes(parameters["scope"]);
					string nonce = parameters["nonce"];
					// string.Equals is ordinal and case-sensitive, so a value like
					// "Authorization_Code" falls through to unsupported_grant_type.
					if (string.Equals(grantType, "authorization_code"))
					{
						if (!bPost)
						{
							throw new OAuth2InvalidRequestException($"Invalid HTTP Method");
						}

						string clientId = parameters["client_id"] ?? throw new OAuth2MissingParameterException("client_id");
						string code = parameters["code"] ?? throw new OAuth2MissingParameterException("code");
						// client_id must parse as a Guid and be in AuthorizationFlow.KnownGuids; a
						// malformed value and an unknown one give the same unauthorized-client
						// error.
						if (!Guid.TryParse(clientId, out var clientGuid) || !AuthorizationFlow.KnownGuids.Contains(clientGuid))
						{
							throw new OAuth2UnauthorizedClient($"Invalid client_id: {clientId}");
						}

						JsonWebToken authorizationToken = zone.Tokens.ParseJws(code);
						Session session = null;

						// If the code carries a nonce, the request must send an equal one; a code
						// without a nonce accepts any request nonce, which is then passed on to
						// the new tokens.
						if (authorizationToken.Claims.TryGetValue("nonce", out var nonceFromToken))
						{
							if (nonce == null || !string.Equals(nonceFromToken.ToString(), nonce))
							{
								throw new OAuth2InvalidRequestException($"Missing nonce");
							}
						}

						// The grant_type claim must parse as an integer equal to TokenType.Code,
						// so a token of another kind cannot be redeemed as a code.
						if (authorizationToken.Claims["grant_type"] == null || !int.TryParse(authorizationToken.Claims["grant_type"].ToString(), out int tokenGrantType) || tokenGrantType != ( int )TokenType.Code)
						{
							throw new OAuth2InvalidRequestException($"Invalid Authorization Code");
						}

						// The authorization_code claim holds the session id; a missing or non-Guid
						// value leaves session null and fails the check below.
						if (authorizationToken.Claims["authorization_code"] != null && Guid.TryParse(authorizationToken.Claims["authorization_code"].ToString(), out Guid sessionId))
						{
							session = zone.Sessions.Get(sessionId, CacheBehavior.Valid, CacheAccess.ReadWrite);
						}

						if (session == null)
						{
							throw new OAuth2InvalidRequestException($"Invalid Authorization Code");
						}

						// Only workspace sessions produce a response; for any other type
						// tokenResponse stays null and the request ends in invalid_request.
						if (session.Type == EntityType.Workspace)
						{
							var workspace = session.Entity as Workspace;
							User user = workspace?.User;
							if (user == null)
							{
								throw new OAuth2InvalidRequestException($"Invalid Authorization Code");
							}

							// When the request context is token-based, it is updated to the
							// workspace's user.
							var environmentToken = context as EnvironmentContextToken;
							if (environmentToken != null)
							{
								environmentToken.Update(user);
							}

							// The session is committed before tokens are minted from it.
							session.Commit();

							tokenResponse = new TokenResponse
							{
									access_token  = zone.Tokens.AccessTokenWorkspace(session, AuthorizationFlow.TokenLifetimeSeconds, null),
									refresh_token = zone.Tokens.Refresh(session, nonce),
									id_token      = scope.Contains(StringDecoder.DecryptText("", 58293)) ? zone.Tokens.IDToken(session, user, clientId, nonce, 36000) : null,
									token_type    = StringDecoder.DecryptText("", 62503),
									expires_in    = AuthorizationFlow.TokenLifetimeSeconds
							};
						}
					}
					else if (string.Equals(grantType, "password"))
					{
						if (!bPost)
						{
							throw new OAuth2InvalidRequestException($"Invalid HTTP Method");
						}

						string clientId = parameters["client_id"] ?? throw new OAuth2MissingParameterException("client_id");
						string username = parameters["username"] ?? throw new OAuth2MissingParameterException("username");
						string password = parameters["password"] ?? throw new OAuth2MissingParameterException("password");
						if (!Guid.TryParse(clientId, out var clientGuid) || !AuthorizationFlow.KnownGuids.Contains(clientGuid))
						{
							throw new OAuth2UnauthorizedClient($"Invalid client_id: {clientId}");
						}

						User user = zone.IdentitySources.Authenticate(AuthenticationMethod.Login, username, password, true);
						// Authentication failed: the user is looked up, bypassing the cache, only
						// to record a failed login event against an existing account; unknown
						// usernames get the same error without an event.
						if (user == null)
						{
							if (!string.IsNullOrEmpty(username))
							{
								user = zone.IdentitySources.Find(username, CacheBehavior.Bypass, CacheAccess.Read) as User;
							}

							if (user != null)
							{
								zone.Events.Add(Database.ServerID, user.ID, EventType.UserLogin, EventStatus.Failed);
							}

							throw new OAuth2InvalidRequestException($"Invalid Username/Password");
						}

						// Each successful password grant creates a new workspace and session, with
						// the environment type derived from the requested scopes.
						Workspace workspace = zone.Workspaces.Create(user.ID);
						Session session = zone.Sessions.Create(workspace, user, AuthorizationFlow.ParseEnvironmentType(scope));
						// A token context built from the new session is used for the zone
						// authorization check; a refused user gets a Denied event and
						// access_denied, and the session is never committed.
						var evironmentTokenContext = EnvironmentContextToken.Get(req, session, false, CacheBehavior.Bypass);

						if (!zone.Authorized(evironmentTokenContext))
						{
							zone.Events.Add(Database.ServerID, user.ID, EventType.UserLogin, EventStatus.Denied);
							throw new OAuth2AccessDenied("User is not authorized to access this zone");
						}

						session.Commit();
						tokenResponse = new TokenResponse
						{
								access_token  = zone.Tokens.AccessTokenWorkspace(session, AuthorizationFlow.TokenLifetimeSeconds, null),
								refresh_token = zone.Tokens.Refresh(session, nonce),
								id_token      = scope.Contains(StringDecoder.DecryptText("", 58293)) ? zone.Tokens.IDToken(session, user, nonce, null, 36000) : null,
								token_type    = StringDecoder.DecryptText("", 62503),
								expires_in    = AuthorizationFlow.TokenLifetimeSeconds
						};
						// The Success event is recorded only after the session is committed and
						// every token has been built.
						zone.Events.Add(Database.ServerID, user.ID, EventType.UserLogin, EventStatus.Success);
					}
					else if (string.Equals(grantType, "refresh_token"))
					{
						if (!bPost)
						{
							throw new OAuth2InvalidRequestException($"Invalid HTTP Method");
						}

						string clientId = parameters["client_id"] ?? throw new OAuth2MissingParameterException("client_id");
						string refreshToken = parameters["refresh_token"] ?? throw new OAuth2MissingParameterException("refresh_token");
						if (!Guid.TryParse(clientId, out var clientGuid) || !AuthorizationFlow.KnownGuids.Contains(clientGuid))
						{
							throw new OAuth2UnauthorizedClient($"Invalid client_id: {clientId}");
						}

						// Refresh tokens are parsed as JWE, whereas authorization codes are parsed
						// as JWS.
						JsonWebToken refreshTokenObject = zone.Tokens.ParseJwe(refreshToken);

						Session session = null;

						// The grant_type claim must equal TokenType.Refresh, so a code or another
						// token kind cannot be used here.
						if (refreshTokenObject.Claims["grant_type"] == null || !int.TryParse(refreshTokenObject.Claims["grant_type"].ToString(), out int tokenGrantType) || tokenGrantType != ( int )TokenType.Refresh)
						{
							throw new OAuth2InvalidRequestException($"Invalid grant_type");
						}

						// The start claim is parsed in invariant culture and adjusted to UTC; the
						// token is rejected when the claim is missing or unparsable, or when the
						// current UTC time is later than it.
						if (refreshTokenObject.Claims["start"] == null || !DateTime.TryParse(refreshTokenObject.Claims["start"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime refreshStart) || DateTime.UtcNow > refreshStart)
						{
							throw new OAuth2InvalidRequestException($"Invalid refresh_token");
						}

						if (refreshTokenObject.Claims.TryGetValue("nonce", out var nonceFromToken))
						{
							if (nonce == null || !string.Equals(nonceFromToken.ToString(), nonce))
							{
								throw new OAuth2InvalidRequestException($"Missing nonce");
							}
						}

						// The session_id claim names the session to refresh; a missing or non-Guid
						// value leaves session null and fails below.
						if (refreshTokenObject.Claims["session_id"] != null && Guid.TryParse(refreshTokenObject.Claims["session_id"].ToString(), out Guid sessionId))
						{
							session = zone.Sessions.Get(sessionId, CacheBehavior.Valid, CacheAccess.ReadWrite);
						}

						if (session == null)
						{
							throw new OAuth2InvalidRequestException($"Invalid refresh_token");
						}

						// The generation claim selects a session.Data entry, keyed by a
						// StringDecoder prefix followed by the generation text, which must hold
						// the boolean true; a missing claim, a missing entry, a non-bool value and
						// false all reject the token.
						if (refreshTokenObject.Claims["generation"] != null)
						{
							if (!session.Data.TryGetValue(StringDecoder.DecryptText("", 57593) + refreshTokenObject.Claims["generation"]?.ToString(), out var generation) || !(generation is bool valid) || !valid)
							{
								throw new OAuth2InvalidRequestException("Invalid refresh_token");
							}
						}
						else
						{
							throw new OAuth2InvalidRequestException("Invalid refresh_token");
						}

						// The entry is removed and committed before new tokens are minted; for
						// generation 3 the key is the prefix plus "3", so a second request
						// carrying generation 3 fails the check above.
						session.Data.Remove(StringDecoder.DecryptText("", 57593) + refreshTokenObject.Claims["generation"]?.ToString());
						session.Commit();

						// When the method claim is non-empty it holds the verifier challenge. If
						// the pkce claim is "s256" in any case, the ASCII bytes of code_verifier
						// are SHA-256 hashed and base64url encoded before comparison; otherwise
						// code_verifier must equal the claim exactly. A missing code_verifier is
						// hashed as an empty string in the first case and fails outright in the
						// second.
						if (refreshTokenObject.Claims.ContainsKey("method") && !String.IsNullOrEmpty(refreshTokenObject.Claims["method"]  as string))
						{
							if ((refreshTokenObject.Claims["pkce"] as string).ToLower() == "s256")
							{
								using (SHA256 hasher = SHA256.Create())
								{
									if (!Base64Url.Encode(hasher.ComputeHash(System.Text.Encoding.ASCII.GetBytes(parameters["code_verifier"] ?? string.Empty))).Equals(refreshTokenObject.Claims["method"]  as string))
									{
										throw new OAuth2InvalidRequestException($"Unauthorized");
									}
								}
							}
							else
							{
								if (!(parameters["code_verifier"]?.Equals(refreshTokenObject.Claims["method"]  as string) ?? false))
								{
									throw new OAuth2InvalidRequestException($"Unauthorized");
								}
							}
						}

						// The user for the ID token comes from the session's workspace;
						// non-workspace sessions leave tokenResponse null.
						if (session.Type == EntityType.Workspace)
						{
							var user = (session.Entity as Workspace).User;
							tokenResponse = new TokenResponse
							{
								access_token  = zone.Tokens.AccessTokenWorkspace(session, AuthorizationFlow.TokenLifetimeSeconds, null),
								refresh_token = zone.Tokens.Refresh(session, nonce),
								id_token      = scope.Contains(StringDecoder.DecryptText("", 58293)) ? zone.Tokens.IDToken(session, user, nonce, null) : null,
								token_type    = StringDecoder.DecryptText("", 62503),
								expires_in    = AuthorizationFlow.TokenLifetimeSeconds
							};
						}
					}
					else if (string.Equals(grantType, StringDecoder.DecryptText("", 61403)) || string.Equals(grantType, StringDecoder.DecryptText("", 63323)))
					{
						if (!bPost)
						{
							throw new OAuth2InvalidRequestException($"Invalid HTTP Method");
						}

						string clientId = parameters["client_id"] ?? throw new OAuth2MissingParameterException("client_id");
						string username = parameters["username"] ?? throw new OAuth2MissingParameterException("username");
						string tokenType = parameters[StringDecoder.DecryptText("", 63198)] ?? throw new OAuth2MissingParameterException(StringDecoder.DecryptText("", 63198));
						if (!string.Equals(tokenType, StringDecoder.DecryptText("", 60525)) && !string.Equals(tokenType, StringDecoder.DecryptText("", 59300)))
						{
							throw new OAuth2InvalidRequestException(StringDecoder.DecryptText("", 61821));
						}

						string accessToken = parameters[StringDecoder.DecryptText("", 63225)] ?? throw new OAuth2MissingParameterException(StringDecoder.DecryptText("", 63225));
						if (!Guid.TryParse(clientId, out var clientGuid) || !AuthorizationFlow.KnownGuids.Contains(clientGuid))
						{
							throw new OAuth2UnauthorizedClient($"Invalid client_id: {clientId}");
						}

						// The returned user is passed to BuildAuthorizeResponse together with an
						// AuthorizeRequest that has an empty redirectUri; the sessionId of its
						// result is used below to load the session.
						User user = zone.IdentitySources.VerifyAuthorizationAccessToken(username, accessToken);
						var authorizeRequest = new AuthorizeRequest
						{
								clientId     = clientId,
								nonce        = nonce,
								prompt       = StringDecoder.DecryptText("", 62594),
								responseType = StringDecoder.DecryptText("", 62594),
								scope        = parameters["scope"],
								redirectUri  = ""
						};
						AuthorizeResponse authorizeResponse = AuthorizationFlow.BuildAuthorizeResponse(httpContext, context, authorizeRequest, zone, user, null, username, null, true);
						// A null response or a Guid.Empty session id means no session was
						// produced, which is reported as access_denied.
						if (authorizeResponse == null || authorizeResponse.sessionId.Equals(Guid.Empty))
						{
							throw new OAuth2AccessDenied();
						}

						// The session id is also set as a cookie on this response; the session is
						// then loaded read-only because nothing in this branch commits it.
						SessionHelper.SetCookie(authorizeResponse.sessionId, httpContext);
						Session session = zone.Sessions.Get(authorizeResponse.sessionId, CacheBehavior.Valid, CacheAccess.Read);
						if (session.Type == EntityType.Workspace)
						{
							tokenResponse = new TokenResponse
							{
								access_token  = zone.Tokens.AccessTokenWorkspace(session, AuthorizationFlow.TokenLifetimeSeconds, null),
								refresh_token = zone.Tokens.Refresh(session, nonce),
								id_token      = scope.Contains(StringDecoder.DecryptText("", 58293)) ? zone.Tokens.IDToken(session, user, nonce, null) : null,
								token_type    = StringDecoder.DecryptText("", 62503),
								expires_in    = AuthorizationFlow.TokenLifetimeSeconds
							};
						}
					}
					else
					{
						throw new OAuth2Exception("unsupported_grant_type", "Grant Type not supported");
					}

					// A branch that produced a workspace session has filled tokenResponse, which
					// is written as JSON with status 200.
					if (tokenResponse != null)
					{
						resp.ContentType = StringDecoder.DecryptText("", 59926);
						resp.StatusCode  = HttpStatusCode.OK;
						JsonSerializer.ToStream(tokenResponse, resp.OutputStream);
					}
					else
					{
						// Reached when the matched branch's session was not a workspace session.
						throw new OAuth2InvalidRequestException("invalid_request");
					}
				}
			}
			catch (Exception oex)
			{
				// Every exception, OAuth2 validation errors included, becomes an OAuth2Error
				// written as JSON with status 500, so the HTTP status does not vary with the error
				// kind.
				var oauthError = new OAuth2Error(oex);
				resp.ContentType = StringDecoder.DecryptText("", 59926);
				resp.StatusCode  = HttpStatusCode.InternalServerError;
				JsonSerializer.ToStream(oauthError, resp.OutputStream);
			}
			finally
			{
				// The response is closed on every path, and errors from Close itself are swallowed
				// so they cannot escape the handler.
				try
				{
					resp.Close();
				}
				catch
				{
				}
			}
		}
	}
}
