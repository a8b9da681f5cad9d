/*
 * Describes a registered OAuth2 client and its policies, exposed as a REST resource and serialized
 * only through members marked JsonProperty. Besides configuration, it checks secrets against its
 * list of expiring secrets and filters requested scopes against the ones it supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Server.BLL;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.IdentityProvider.OAuth2
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Client : EmbeddedEntity<Guid>
    {
        protected override AuthorizationType Authorization => AuthorizationType.Self;

        [JsonProperty]
        [RestProperty(Required = true, Nullable = false)]
		public string Name { get; set; }

        [JsonProperty]
        [RestProperty(Required = true, Nullable = false)]
		public string ClientId { get; set; }

        [JsonProperty]
        [RestProperty]
		public bool SupportOpenIdConnect { get; set; } = false;

		[JsonProperty]
		[RestProperty]
		public ClientSecret[] Secrets { get; set; }

		[JsonProperty]
		[RestProperty]
		public bool RequireSecretForTokenEndpoint { get; set; }

		[JsonProperty]
		[RestProperty]
		public string[] RedirectUrls { get; set; }

		[JsonProperty]
		[RestProperty]
		public string[] SupportedScopes { get; set; }

		[JsonProperty]
		[RestProperty]
		public bool ImplicitAccessToken { get; set; }

		[JsonProperty]
		[RestProperty]
		public bool ImplicitIdToken { get; set; }

		[JsonProperty]
		[RestProperty]
		public int AccessTokenLifetime { get; set; } = 3600;

		[JsonProperty]
		[RestProperty]
		public int RefreshTokenLifetime { get; set; } = 7776000;

		[JsonProperty]
		[RestProperty]
		public int IdTokenLifetime { get; set; } = 36000;

		[JsonProperty]
		[RestProperty]
		public int CodeLifetime { get; set; } = 60;

		[JsonProperty]
		[RestProperty]
		public string LogoutUrl { get; set; }

		[JsonProperty]
		[RestProperty(Required = false)]
		public bool LogoutReporting { get; set; } = false;

		[JsonProperty]
        [RestProperty(Required = false)]
        public bool EmbeddedLogoutSupported { get; set; } = true;

		[JsonProperty]
		[RestProperty(Required = false)]
		public Script<EnvironmentContext> AccessScript { get; set; }

		[JsonProperty]
		[RestProperty]
		public PkceRequirement RequirePkce { get; set; } = PkceRequirement.NoSecretHashed;

		/// <summary>
		/// Each new client gets a random id in the base entity's field.
		/// </summary>
		public Client() : base()
		{
			id = Guid.NewGuid();
		}

		/// <summary>
		/// Succeeds if any stored secret equals the given one by case-sensitive comparison and
		/// expires after the current UTC time; expired matches are ignored.
		/// </summary>
		public bool ValidateSecret(string clientSecret)
		{
			DateTime now = DateTime.UtcNow;

			foreach (ClientSecret secret in Secrets)
			{
				if (secret.Secret.Equals(clientSecret) && secret.Expiration > now)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Splits on single spaces and keeps, in request order and with duplicates, each scope that
		/// is either the OpenId standard scope on a client supporting OpenID Connect or listed in
		/// SupportedScopes. For example, with OpenID Connect off and SupportedScopes holding only
		/// email, a request for the OpenId scope, email and unknown yields just email. Null or
		/// empty input returns an empty array.
		/// </summary>
		public string[] ParseRequestedScope(string scope)
		{
			if (!String.IsNullOrEmpty(scope))
			{
				List<string> requestedScopes = new List<string>();
				string[] scopes = scope.Split(' ');

				for (int index = 0; index < scopes.Length; index++)
				{
					string requestedScope = scopes[index];

					if ((SupportOpenIdConnect && StandardScopes.OpenId.Equals(requestedScope)) || SupportedScopes?.Contains(requestedScope) == true)
					{
						requestedScopes.Add(requestedScope);
					}
				}

				return requestedScopes.ToArray();
			}
			return new string[0];
		}


		public enum PkceRequirement
		{
			Never,
			Always,
			AlwaysHashed,
			NoSecret,
			NoSecretHashed
		}
	}

	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class ClientSecret
	{
		[JsonProperty(Transform = true)]
		[RestProperty]
		public string Secret { get; set; }

		[JsonProperty]
		[RestProperty]
		public DateTime Expiration { get; set; }

        [JsonProperty]
        [RestProperty]
		public string Description { get; set; }

    }
}
