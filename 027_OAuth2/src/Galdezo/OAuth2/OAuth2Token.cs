using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// A token response of an OAuth2 token endpoint (RFC 6749 section 5.1); every member of the
    /// response is kept in <see cref="Parameters"/>.
    /// </summary>
    public sealed class OAuth2Token
    {
        private readonly Dictionary<String, Object> parameters;
        private readonly DateTime expires;

        public String AccessToken => Get(Attribute.AccessToken);
        public String RefreshToken => Get(Attribute.RefreshToken);
        public String IDToken => Get(Attribute.IDToken);
        public String TokenType => Get(Attribute.TokenType);

        /// <summary>
        /// When the access token expires (UTC), from "expires_in" at the time the token was read;
        /// DateTime.MaxValue when the response gives no lifetime.
        /// </summary>
        public DateTime Expires => expires;

        public IReadOnlyDictionary<String, Object> Parameters => parameters;

        public OAuth2Token(IDictionary<String, Object> parameters)
        {
            this.parameters = new Dictionary<String, Object>(parameters ?? throw new ArgumentNullException(nameof(parameters)));
            expires = parameters.TryGetValue(Attribute.ExpiresIn, out var expiresIn) && expiresIn != null
                ? DateTime.UtcNow.AddSeconds(Convert.ToDouble(expiresIn, CultureInfo.InvariantCulture))
                : DateTime.MaxValue;
        }

        private String Get(String name)
        {
            return parameters.TryGetValue(name, out var value) ? value?.ToString() : null;
        }

        public static async Task<OAuth2Token> FromStreamAsync(Stream stream)
        {
            var parameters = await Json.JsonSerializer.FromStreamAsync<Dictionary<String, Object>>(stream, null).ConfigureAwait(false);
            return parameters == null ? null : new OAuth2Token(parameters);
        }
    }
}
