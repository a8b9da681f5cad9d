/*
 * Builds OAuth 2.0 authorization URLs and sends token requests for several grant types to a fixed
 * token endpoint. Each public GetToken, GetTokenNtlm, GetTokenOnBehalfOf or Refresh overload
 * assembles a form-encoded string and passes it to the private Request method, which sends it and
 * turns the response into an OAuth2Token or throws. The synchronous overloads block on their async
 * counterparts. The constructor fixes the client credentials, endpoints, HTTP client and whether
 * credentials go in a Basic header, and every request reads them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Galdezo.OAuth2
{
    public sealed partial class OAuth2Client
    {
        private readonly String clientId;
        private readonly String clientSecret;
        private readonly Uri tokenUri;
        private readonly Uri authorizationUri;
        private readonly bool useAuthorizationHeader;
        private readonly HttpClient httpClient;

        public String ClientID => clientId;
        public Uri Token => tokenUri;
        public Uri Authorization => authorizationUri;

        public OAuth2Client(String clientId, Uri tokenUri)
            : this(clientId, null, tokenUri, null, false, null)
        {
        }

        public OAuth2Client(String clientId, Uri tokenUri, HttpClient httpClient)
            : this(clientId, null, tokenUri, null, false, httpClient)
        {
        }

        /// <summary>
        /// The client id and token URI are required and throw ArgumentNullException when null. The
        /// secret and authorization URI may be null. The two shorter constructors always leave them
        /// null, so clients built with those constructors cannot call Authorize or the
        /// client-credentials grant. When no HttpClient is given, a new one is created for this
        /// instance.
        /// </summary>
        public OAuth2Client(String clientId, String clientSecret, Uri tokenUri, Uri authorizationUri, Boolean useAuthorizationHeader = false, HttpClient httpClient = null)
        {
            this.clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            this.tokenUri = tokenUri ?? throw new ArgumentNullException(nameof(tokenUri));
            this.authorizationUri = authorizationUri;
            this.clientSecret = clientSecret;
            this.useAuthorizationHeader = useAuthorizationHeader;
            this.httpClient = httpClient ?? new HttpClient();
        }

        public Uri Authorize()
        {
            return Authorize(null, null, null, null);
        }

        public Uri Authorize(Uri redirect, String scope, String state)
        {
            return Authorize(redirect, scope, state, null);
        }

        public Uri Authorize(Uri redirect, String scope, String state, Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append(authorizationUri);
            // Chooses the separator so a query string already present on the authorization URI is
            // extended rather than broken.
            builder.Append(string.IsNullOrEmpty(authorizationUri.Query) ? '?' : '&');
            builder.Append("response_type=code");
            builder.Append("&client_id=");
            builder.Append(Uri.EscapeDataString(clientId));

            if (redirect != null)
            {
                builder.Append("&redirect_uri=");
                builder.Append(Uri.EscapeDataString(redirect.ToString()));
            }
            if (scope != null)
            {
                builder.Append("&scope=");
                builder.Append(Uri.EscapeDataString(scope));
            }
            if (state != null)
            {
                builder.Append("&state=");
                builder.Append(Uri.EscapeDataString(state));
            }

            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), kvp.Value != null ? Uri.EscapeDataString(kvp.Value) : "");
                }
            }

            return new Uri(builder.ToString());
        }

        /// <summary>
        /// Sends data either as the token URI's query (GET) or as a form-encoded body (POST).
        /// Resolving "?"+data against tokenUri replaces any query the token URI already had. For
        /// any other method the data is not sent at all.
        /// </summary>
        private async Task<OAuth2Token> Request(HttpMethod method, String data)
        {
            using (var request = new HttpRequestMessage(method, new Uri(tokenUri, method == HttpMethod.Get ? "?" + data : string.Empty)))
            {
                // Basic credentials are added only when header mode is on and the secret is
                // non-empty. In header mode some grants below omit client_id and client_secret
                // from the body and rely on this header.
                if (useAuthorizationHeader && !string.IsNullOrEmpty(clientSecret))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
                }
                if (method == HttpMethod.Post)
                {
                    request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(data));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                }
                using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // A failing response body is parsed as an OAuth2Error. A body that carries an
                    // error code becomes an OAuth2Exception with that code and description.
                    // Anything else falls back to a plain Exception holding the HTTP reason
                    // phrase.
                    if (!response.IsSuccessStatusCode)
                    {
                        OAuth2Error error;
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            error = await Json.JsonSerializer.FromStreamAsync<OAuth2Error>(stream, null).ConfigureAwait(false);
                        }
                        if (error == null || error.error == null)
                        {
                            throw new Exception(response.ReasonPhrase);
                        }
                        throw new OAuth2Exception(error.error, error.description);
                    }
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        return await OAuth2Token.FromStreamAsync(stream).ConfigureAwait(false);
                    }
                }
            }
        }

        public OAuth2Token GetToken()
        {
            return GetToken((Dictionary<String, String>)null);
        }

        public Task<OAuth2Token> GetTokenAsync()
        {
            return GetTokenAsync((Dictionary<String, String>)null);
        }

        public OAuth2Token GetToken(Dictionary<String, String> parameters)
        {
            // Blocks the calling thread until the async request finishes. The
            // ConfigureAwait(false) calls inside Request mean completion does not need to return
            // to the caller's synchronization context.
            return GetTokenAsync(parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Client-credentials grant. It throws ArgumentNullException at call time, not inside the
        /// returned task, when the client has no secret, because this method is not async. The id
        /// and secret always go in the body, even in header mode. In this and the following
        /// builders, a null extra parameter value makes Uri.EscapeDataString throw.
        /// </summary>
        public Task<OAuth2Token> GetTokenAsync(Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append("grant_type=client_credentials");
            builder.Append("&client_id=");
            builder.Append(Uri.EscapeDataString(clientId));
            builder.Append("&client_secret=");
            builder.Append(Uri.EscapeDataString(clientSecret ?? throw new ArgumentNullException(nameof(clientSecret))));

            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                }
            }

            return Request(HttpMethod.Post, builder.ToString());
        }

        public OAuth2Token GetToken(String username, String password)
        {
            return GetToken(username, password, null);
        }

        public Task<OAuth2Token> GetTokenAsync(String username, String password)
        {
            return GetTokenAsync(username, password, null);
        }

        public OAuth2Token GetTokenNtlm(Dictionary<String, String> parameters)
        {
            return GetTokenNtlmAsync(parameters).GetAwaiter().GetResult();
        }

        public OAuth2Token GetToken(String username, String password, Dictionary<String, String> parameters)
        {
            return GetTokenAsync(username, password, parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlike the other grants, this one is sent as a GET, so client_id, the optional secret
        /// and any extra parameters all travel in the token URI's query string.
        /// </summary>
        public Task<OAuth2Token> GetTokenNtlmAsync(Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append("grant_type=implicit_ntlm");
            builder.Append("&client_id=");
            builder.Append(Uri.EscapeDataString(clientId));

            if (clientSecret != null)
            {
                builder.Append("&client_secret=");
                builder.Append(Uri.EscapeDataString(clientSecret));
            }

            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                }
            }

            return Request(HttpMethod.Get, builder.ToString());
        }

        /// <summary>
        /// Password grant. The username and password are required and checked before anything is
        /// sent. client_id is always included, and client_secret is added whenever it is non-null,
        /// even if empty, regardless of header mode.
        /// </summary>
        public Task<OAuth2Token> GetTokenAsync(String username, String password, Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append("grant_type=password");
            builder.Append("&username=");
            builder.Append(Uri.EscapeDataString(username ?? throw new ArgumentNullException(nameof(username))));
            builder.Append("&password=");
            builder.Append(Uri.EscapeDataString(password ?? throw new ArgumentNullException(nameof(password))));

            builder.Append("&client_id=");
            builder.Append(Uri.EscapeDataString(clientId));

            if (clientSecret != null)
            {
                builder.Append("&client_secret=");
                builder.Append(Uri.EscapeDataString(clientSecret));
            }

            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                }
            }

            return Request(HttpMethod.Post, builder.ToString());
        }

        public OAuth2Token GetToken(String code)
        {
            return GetToken(code, (Uri)null, null);
        }

        public Task<OAuth2Token> GetTokenAsync(String code)
        {
            return GetTokenAsync(code, (Uri)null, null);
        }

        public OAuth2Token GetToken(String code, Uri redirect)
        {
            return GetToken(code, redirect, null);
        }

        public Task<OAuth2Token> GetTokenAsync(String code, Uri redirect)
        {
            return GetTokenAsync(code, redirect, null);
        }

        public OAuth2Token GetToken(String code, Uri redirect, Dictionary<String, String> parameters)
        {
            return GetTokenAsync(code, redirect, parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Authorization-code grant. redirect_uri is included only when given. In header mode the
        /// client id and secret are left out of the body, because Request supplies them in the
        /// Basic header. The secret is added to the body only when it is non-empty.
        /// </summary>
        public Task<OAuth2Token> GetTokenAsync(String code, Uri redirect, Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append("grant_type=authorization_code");
            builder.Append("&code=");
            builder.Append(Uri.EscapeDataString(code ?? throw new ArgumentNullException(nameof(code))));

            if (redirect != null)
            {
                builder.Append("&redirect_uri=");
                builder.Append(Uri.EscapeDataString(redirect.ToString()));
            }
            if (!useAuthorizationHeader)
            {
                builder.Append("&client_id=");
                builder.Append(Uri.EscapeDataString(clientId));
                if (!string.IsNullOrEmpty(clientSecret))
                {
                    builder.Append("&client_secret=");
                    builder.Append(Uri.EscapeDataString(clientSecret));
                }
            }
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                }
            }

            return Request(HttpMethod.Post, builder.ToString());
        }

        public OAuth2Token GetTokenOnBehalfOf(String accessToken, Uri redirect, Dictionary<String, String> parameters)
        {
            return GetTokenOnBehalfOfAsync(accessToken, redirect, parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends the given access token as the assertion of an on_behalf_of grant. The client id
        /// and secret are included or omitted by the same header-mode rule as the
        /// authorization-code grant.
        /// </summary>
        public Task<OAuth2Token> GetTokenOnBehalfOfAsync(String accessToken, Uri redirect, Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append("grant_type=on_behalf_of");
            builder.Append("&assertion=");
            builder.Append(Uri.EscapeDataString(accessToken ?? throw new ArgumentNullException(nameof(accessToken))));

            if (redirect != null)
            {
                builder.Append("&redirect_uri=");
                builder.Append(Uri.EscapeDataString(redirect.ToString()));
            }
            if (!useAuthorizationHeader)
            {
                builder.Append("&client_id=");
                builder.Append(Uri.EscapeDataString(clientId));
                if (!string.IsNullOrEmpty(clientSecret))
                {
                    builder.Append("&client_secret=");
                    builder.Append(Uri.EscapeDataString(clientSecret));
                }
            }
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                }
            }

            return Request(HttpMethod.Post, builder.ToString());
        }

        public OAuth2Token Refresh(String refreshToken)
        {
            return Refresh(refreshToken, null);
        }

        public Task<OAuth2Token> RefreshAsync(String refreshToken)
        {
            return RefreshAsync(refreshToken, null);
        }

        /// <summary>
        /// A null token throws NullReferenceException here. A token whose RefreshToken is null is
        /// rejected with ArgumentNullException by RefreshAsync(String, Dictionary).
        /// </summary>
        public OAuth2Token Refresh(OAuth2Token token)
        {
            return Refresh(token.RefreshToken, null);
        }

        public Task<OAuth2Token> RefreshAsync(OAuth2Token token)
        {
            return RefreshAsync(token.RefreshToken, null);
        }

        public OAuth2Token Refresh(OAuth2Token token, Dictionary<String, String> parameters)
        {
            return Refresh(token.RefreshToken, parameters);
        }

        public Task<OAuth2Token> RefreshAsync(OAuth2Token token, Dictionary<String, String> parameters)
        {
            return RefreshAsync(token.RefreshToken, parameters);
        }

        public OAuth2Token Refresh(String refreshToken, Dictionary<String, String> parameters)
        {
            return RefreshAsync(refreshToken, parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Refresh grant. client_id is always sent in the body, and client_secret is sent whenever
        /// it is non-null, independent of header mode.
        /// </summary>
        public Task<OAuth2Token> RefreshAsync(String refreshToken, Dictionary<String, String> parameters)
        {
            var builder = new StringBuilder(256);

            builder.Append("grant_type=refresh_token");
            builder.Append("&refresh_token=");
            builder.Append(Uri.EscapeDataString(refreshToken ?? throw new ArgumentNullException(nameof(refreshToken))));

            builder.Append("&client_id=");
            builder.Append(Uri.EscapeDataString(clientId));

            if (clientSecret != null)
            {
                builder.Append("&client_secret=");
                builder.Append(Uri.EscapeDataString(clientSecret));
            }

            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AppendFormat("&{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                }
            }

            return Request(HttpMethod.Post, builder.ToString());
        }
    }
}
