/*
 * Holds OAuth2 federation settings: client credentials, token and authorization endpoints,
 * optional redirect and logout URIs, resource, scope, claim attribute and token type. Client ID
 * and both endpoints are marked required and non-null, and the other settings may stay unset.
 */
using Galdezo.Json;
using Galdezo.Rest;
using System;

namespace Galdezo.Server.IdentitySource.Ldap
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public class OAuth2Config : FederationConfig
	{
		[RestProperty(Required = true, Nullable = false)]
		public string ClientID { get; set; }

		[RestProperty]
		public string ClientSecret { get; set; }

		[RestProperty(Required = true, Nullable = false)]
		public Uri TokenURI { get; set; }

		[RestProperty(Required = true, Nullable = false)]
		public Uri AuthorizationURI { get; set; }

		[RestProperty]
		public Uri RedirectURI { get; set; }

		[RestProperty]
		public Uri LogoutURI { get; set; }

		[RestProperty]
		public string Resource { get; set; }

		[RestProperty]
		public string Scope { get; set; }

		[RestProperty]
		public bool UseAuthorizationHeader { get; set; }

		[RestProperty]
		public string ClaimAttribute { get; set; }

		[RestProperty]
		public TokenType TokenType { get; set; }
	}
}
