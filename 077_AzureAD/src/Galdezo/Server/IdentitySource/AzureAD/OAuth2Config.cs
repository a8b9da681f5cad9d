/*
 * Holds one OAuth2 federation setup as a REST resource: an override flag, client credentials, the
 * token, authorization, redirect and logout endpoints, resource and scope strings, an
 * authorization-header flag, a claim attribute and a token type. Every setting is a plain
 * auto-property with no checks, so any value, including null, is stored as given.
 */
using System;
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.IdentitySource.AzureAD
{
	[RestResource]
	[JsonObject( MemberSerialization.OptOut )]
	public class OAuth2Config : FederationConfig
	{
		[RestProperty]
		public Boolean Override
		{
			get;
			set;
		}

		[RestProperty]
		public String ClientID
		{
			get;
			set;
		}

		[RestProperty]
		public String ClientSecret
		{
			get;
			set;
		}

		[RestProperty]
		public Uri TokenURI
		{
			get;
			set;
		}

		[RestProperty]
		public Uri AuthorizationURI
		{
			get;
			set;
		}

		[RestProperty]
		public Uri RedirectURI
		{
			get;
			set;
		}

		[RestProperty]
		public Uri LogoutURI
		{
			get;
			set;
		}

		[RestProperty]
		public String Resource
		{
			get;
			set;
		}

		[RestProperty]
		public String Scope
		{
			get;
			set;
		}

		[RestProperty]
		public Boolean UseAuthorizationHeader
		{
			get;
			set;
		}

		[RestProperty]
		public String ClaimAttribute
		{
			get;
			set;
		}

		[RestProperty]
		public TokenType TokenType
		{
			get;
			set;
		}
	}
}
