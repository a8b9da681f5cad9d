/*
 * Connects the server's identity-source framework to an Azure AD directory. Settings live as a
 * JSON Config in the stored source record: Initialize reads them back and Flush writes them, with
 * the client secret encrypted against the parent record. Initialize builds one OAuth2 client for
 * directory calls and, when federation override is on, a second one for sign-in; otherwise both
 * fields hold the same client. Lookup, listing and delta methods fetch directory objects through
 * an ADClient and wrap them as User or Group identities via GetIdentity. Sign-in methods obtain or
 * check a token, read one claim and load the matching user; all of these need Initialize to have
 * run first, since the clients are null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Galdezo.Azure;
using Galdezo.Cache;
using Galdezo.Jwt;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;

namespace Galdezo.Server.IdentitySource.AzureAD
{
	public class Provider : Galdezo.Server.BLL.IdentitySource
	{
		/// <summary>
		/// Holds separate state for the user and group delta streams, so client.Users.Delta and
		/// client.Groups.Delta each get their own object; CreateDeltaContext creates it and
		/// DeltaList consumes it.
		/// </summary>
		protected class DeltaContext
		{
			internal Galdezo.Azure.DeltaContext users = new Galdezo.Azure.DeltaContext();
			internal Galdezo.Azure.DeltaContext groups = new Galdezo.Azure.DeltaContext();
		}

		/// <summary>
		/// Serialized whole into data.Settings by Flush and read back by Initialize; with OptOut
		/// every public field is stored, clientSecret included in its encrypted form.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		public class Config
		{
			public UserPhoto photo;
			public WriteMode write = WriteMode.Disabled;
			public string clientId;

			public bool useClientIdAsResource = false;
			public string clientSecret;
			public string domainHint;
			public OAuth2Config federation = null;
			public bool delta = false;
			public bool includeNonSecurityGroups = false;
			/// <summary>
			/// Defaults to Federated plus whichever member the enum's default value is.
			/// </summary>
			public AuthenticationMethod[] methods = new AuthenticationMethod[] { AuthenticationMethod.Federated, default(AuthenticationMethod) };
			/// <summary>
			/// Common-tenant endpoints: TokenURI and AuthorizationURI feed the directory OAuth2
			/// client in Initialize, and LogoutURI is what Logout returns when federation override
			/// is off.
			/// </summary>
			public Uri tokenUri = new Uri("https://login.microsoftonline.com/common/oauth2/token");
			public Uri authorizationUri = new Uri("https://login.microsoftonline.com/common/oauth2/authorize");
			public Uri logoutUri = new Uri("https://login.microsoftonline.com/common/oauth2/logout");
		}

		/// <summary>
		/// One entry of the JSON Web Key Set download; only kty, use, kid, n and e are mapped, with
		/// n and e holding base64url-encoded big-endian integers.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class AzureAdKey
		{
			[JsonProperty(Name = "kty")]
			public string KeyType
			{
				get;
				set;
			}

			[JsonProperty(Name = "use")]
			public string Use
			{
				get;
				set;
			}

			[JsonProperty(Name = "kid")]
			public string KeyId
			{
				get;
				set;
			}

			[JsonProperty(Name = "n")]
			public string Modulus
			{
				get;
				set;
			}

			[JsonProperty(Name = "e")]
			public string Exponent
			{
				get;
				set;
			}
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class AzureAdKeys
		{
			[JsonProperty(Name = "keys")]
			public List<AzureAdKey> Keys
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Also the expected 'aud' value in VerifyAuthorizationAccessToken and, when
		/// UseClientIdAsResource is set, the resource requested for tokens.
		/// </summary>
		[RestProperty(Required = true)]
		public string ClientID
		{
			get
			{
				return config.clientId;
			}
			set
			{
				config.clientId = value;
			}
		}

		[RestProperty]
		public bool UseClientIdAsResource
		{
			get
			{
				return config.useClientIdAsResource;
			}
			set
			{
				config.useClientIdAsResource = value;
			}
		}

		/// <summary>
		/// Process-wide cache of RSA signing keys by kid, compared case-insensitively. On a
		/// download or parse failure the refresh callback logs and keeps the current dictionary,
		/// which is null before the first success. Refresh is every 4 h (14,400,000 ms) and stale
		/// time is 20 h (72,000,000 ms); expiresAfter is 86,400.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<string, RSACryptoServiceProvider>> publicKeys = new CacheSynchronizer<Dictionary<string, RSACryptoServiceProvider>>(null, (object @object, Dictionary<string, RSACryptoServiceProvider> current) =>
		{
			HttpWebRequest http = WebRequest.Create("https://login.microsoftonline.com/common/discovery/keys") as HttpWebRequest;

			AzureAdKeys keys;
			try
			{
				using (WebResponse response = http.GetResponse())
				{
					using (System.IO.Stream stream = response.GetResponseStream())
					{
						keys = JsonSerializer.FromStream<AzureAdKeys>(stream);
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Write(LogLevel.Error, "Failed to download list of Azure AD public keys.", ex);
				return current;
			}

			Dictionary<string, RSACryptoServiceProvider> result = new Dictionary<string, RSACryptoServiceProvider>(keys.Keys.Count, StringComparer.OrdinalIgnoreCase);
			foreach (AzureAdKey key in keys.Keys)
			{
				// Only entries with use 'sig' and kty 'RSA' are kept; encryption keys or other key
				// types are left out of the result.
				if (key.Use.Equals("sig", StringComparison.OrdinalIgnoreCase) && key.KeyType.Equals("RSA", StringComparison.OrdinalIgnoreCase))
				{
					// A kid already cached keeps its existing RSA object instead of being imported
					// again; kids missing from the new download are not copied, so they drop out
					// of the cache.
					if (current?.ContainsKey(key.KeyId) == true)
					{
						result[key.KeyId] = current[key.KeyId];
						continue;
					}

					// RSAParameters takes raw byte arrays, so the base64url strings from the key
					// set are decoded first.
					var parameters = new RSAParameters
					{
						Exponent = Base64Url.Decode(key.Exponent),
						Modulus = Base64Url.Decode(key.Modulus)
					};

					RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
					rsa.ImportParameters(parameters);

					result[key.KeyId] = rsa;
				}
			}
			return result;
		}, refreshIntervalInMs: 4 * 60 * 60 * 1000, expiresAfter: 24 * 60 * 60, staleTimeInMs: 20 * 60 * 60 * 1000);

		/// <summary>
		/// Has no getter, so REST reads cannot return the secret; a value set here stays
		/// unencrypted in config until Flush encrypts it.
		/// </summary>
		[RestProperty(Required = true)]
		public string ClientSecret
		{
			set
			{
				config.clientSecret = value;
			}
		}

		[RestProperty]
		public UserPhoto Photos
		{
			get
			{
				return config.photo;
			}
			set
			{
				config.photo = value;
			}
		}

		[RestProperty]
		public WriteMode WriteMode
		{
			get
			{
				return config.write;
			}
			set
			{
				config.write = value;
			}
		}

		[RestProperty(Nullable = false)]
		public override AuthenticationMethod[] Methods
		{
			get
			{
				return config.methods;
			}
			set
			{
				config.methods = value;
			}
		}

		[RestProperty(Required = true, Nullable = false)]
		public System.Uri TokenURI
		{
			get
			{
				return config.tokenUri;
			}
			set
			{
				config.tokenUri = value;
			}
		}

		[RestProperty(Required = true, Nullable = false)]
		public System.Uri AuthorizationURI
		{
			get
			{
				return config.authorizationUri;
			}
			set
			{
				config.authorizationUri = value;
			}
		}

		[RestProperty]
		public string DomainHint
		{
			get
			{
				return config.domainHint;
			}
			set
			{
				config.domainHint = value;
			}
		}

		[RestProperty]
		public System.Uri LogoutURI
		{
			get
			{
				return config.logoutUri;
			}
			set
			{
				config.logoutUri = value;
			}
		}

		[RestProperty]
		public OAuth2Config Federation
		{
			get
			{
				return config.federation;
			}
			set
			{
				config.federation = value;
			}
		}

		[RestProperty]
		public bool Delta
		{
			get
			{
				return config.delta;
			}
			set
			{
				config.delta = value;
			}
		}

		[RestProperty]
		public bool IncludeNonSecurityGroups
		{
			get
			{
				return config.includeNonSecurityGroups;
			}
			set
			{
				config.includeNonSecurityGroups = value;
			}
		}

		/// <summary>
		/// License feature id checked in Initialize; without it non-security groups stay excluded
		/// even when IncludeNonSecurityGroups is on.
		/// </summary>
		private static readonly Guid advancedGuid = new Guid("96c79b17-8e8f-4ef7-aafa-8d5d1bb253d9");

		private Config config = new Config();
		/// <summary>
		/// These two keep their defaults unless federation override supplies values in Initialize;
		/// together they pick which token and which claim identify the user at sign-in.
		/// </summary>
		private string claimAttribute = "upn";
		private TokenType federatedTokenType = TokenType.IdToken;

		/// <summary>
		/// oauth2 backs the ADClient for directory calls; federatedOAuth2 handles sign-in and is
		/// the same instance unless federation override is on.
		/// </summary>
		private OAuth2Client oauth2;
		private OAuth2Client federatedOAuth2;

		/// <summary>
		/// redirectUri stays null unless federation override sets it, so VerifyAuthorizationCode
		/// passes null in that case.
		/// </summary>
		private Uri redirectUri;
		private string resource;
		private ADClient client;

		/// <summary>
		/// Builds a new source record typed 'azuread' with default settings.
		/// </summary>
		public Provider() : base(new DAL.IdentitySource { Type = "azuread" })
		{
		}

		public Provider(DAL.IdentitySource data) : base(data)
		{
			config = new Config();
			claimAttribute = "upn";
			federatedTokenType = TokenType.IdToken;
		}

		protected override void Initialize()
		{
			base.Initialize();

			// An empty Settings string yields a default Config with the common-tenant endpoints.
			if (string.IsNullOrEmpty(data.Settings))
			{
				config = new Config();
			}
			else
			{
				config = JsonSerializer.FromString<Config>(data.Settings, Galdezo.Server.BLL.System.Contract);
			}

			Uri authorizeURI = config.authorizationUri;
			// Example: hint 'example.org' turns .../authorize into
			// .../authorize?domain_hint=example.org; a URI that already has a query gets '&'
			// instead, and one already containing 'domain_hint' is left as is. The hint is
			// appended without escaping.
			if (!string.IsNullOrEmpty(config.domainHint))
			{
				string authorize = authorizeURI.ToString();
				if (!authorize.Contains("domain_hint"))
				{
					authorizeURI = new Uri(authorize + (authorize.Contains('?') ? '&' : '?') + "domain_hint=" + config.domainHint);
				}
			}

			// The stored secret is decrypted against data.Parent, matching the Encrypt call in
			// Flush; the federation secret below is passed as stored.
			oauth2 = new OAuth2Client(config.clientId, Galdezo.Server.BLL.Encryption.Decrypt(data.Parent, config.clientSecret), config.tokenUri, authorizeURI, false);

			// With override, sign-in uses its own client, token type, claim name (falling back to
			// 'upn' when empty), redirect URI and resource.
			if (config.federation?.Override == true)
			{
				federatedTokenType = config.federation.TokenType;
				claimAttribute = string.IsNullOrEmpty(config.federation.ClaimAttribute) ? "upn" : config.federation.ClaimAttribute;
				redirectUri = config.federation.RedirectURI;
				resource = config.federation.Resource;
				federatedOAuth2 = new OAuth2Client(config.federation.ClientID, config.federation.ClientSecret, config.federation.TokenURI, config.federation.AuthorizationURI, config.federation.UseAuthorizationHeader);
			}
			else
			{
				// Without override, the resource is the client id when UseClientIdAsResource is
				// set, else the Graph endpoint, and sign-in shares the directory client.
				resource = UseClientIdAsResource ? ClientID : "https://graph.windows.net/";
				federatedOAuth2 = oauth2;
			}

			// Security groups only unless IncludeNonSecurityGroups is on and the zone license has
			// advancedGuid; because || short-circuits, the license is looked up only when the
			// setting is on.
			client = new ADClient(oauth2)
			{
				SecurityEnabledOnly = !config.includeNonSecurityGroups || !this.Find<Galdezo.Server.BLL.Zone>().License.HasFeature(advancedGuid)
			};
		}

		protected override void Flush()
		{
			// Make sure that a custom client secret has been encrypted.
			if (Galdezo.Server.BLL.Encryption.IsEncrypted(config.clientSecret) == false)
			{
				config.clientSecret = Galdezo.Server.BLL.Encryption.Encrypt(data.Parent, config.clientSecret);
			}

			// Encryption has to happen before this line, because the whole Config, secret
			// included, is serialized into Settings; base.Flush runs after Settings is current.
			data.Settings = JsonSerializer.ToString(config, Galdezo.Server.BLL.System.Contract);

			base.Flush();
		}

		/// <summary>
		/// Maps a directory object to the matching identity wrapper; null and any other subtype
		/// give null, so callers such as GetMemberGroups and GetGroupMembers can pass on null
		/// entries.
		/// </summary>
		private Identity GetIdentity(DirectoryObject @object)
		{
			switch (@object)
			{
				case null:
					return null;

				case Galdezo.Azure.User asUser:
					return new User(this, asUser);

				case Galdezo.Azure.Group asGroup:
					return new Group(this, asGroup);
			}
			return null;
		}

		/// <summary>
		/// Only GUID object ids are resolved; any other id returns null. With Unknown the user
		/// lookup runs first, and groups are tried only when no user matched.
		/// </summary>
		protected override Identity Get(EntityType type, string id)
		{
			if (Guid.TryParse(id, out Guid objectId))
			{
				if (type == EntityType.User || type == EntityType.Unknown)
				{
					Galdezo.Azure.User user = client.Users.Get(objectId);
					if (user != null)
					{
						return GetIdentity(user);
					}
				}
				if (type == EntityType.Group || type == EntityType.Unknown)
				{
					Galdezo.Azure.Group group = client.Groups.Get(objectId);
					if (group != null)
					{
						return GetIdentity(group);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns null when Delta is off, otherwise fresh empty state for both streams.
		/// </summary>
		protected override object CreateDeltaContext()
		{
			if (!config.delta)
			{
				return null;
			}

			return new DeltaContext();
		}

		/// <summary>
		/// Streams changes lazily, users before groups. Removed objects become DeletedIdentity
		/// keyed as Name, separator, object id; users that are not removed are yielded only when
		/// enabled, while every group that is not removed is yielded.
		/// </summary>
		protected override IEnumerable<Identity> DeltaList(object context, IdentityType flags)
		{
			DeltaContext dctx = (context as DeltaContext);

			if (flags.HasFlag(IdentityType.User))
			{
				foreach (Galdezo.Azure.User user in client.Users.Delta(dctx.users))
				{
					if (user.Removed != null)
					{
						yield return new Server.BLL.IdentitySource.DeletedIdentity(Name + Galdezo.Server.BLL.System.Separator + user.ID);
					}
					else if (user.Enabled)
					{
						yield return GetIdentity(user);
					}
				}
			}

			if (flags.HasFlag(IdentityType.Group))
			{
				foreach (Galdezo.Azure.Group group in client.Groups.Delta(dctx.groups))
				{
					if (group.Removed != null)
					{
						yield return new Server.BLL.IdentitySource.DeletedIdentity(Name + Galdezo.Server.BLL.System.Separator + group.ID);
					}
					else
					{
						yield return GetIdentity(group);
					}
				}
			}
		}

		/// <summary>
		/// Full listing counterpart of DeltaList, lazy as well: enabled users only and every group,
		/// with no deletion markers.
		/// </summary>
		protected override IEnumerable<Identity> List(IdentityType flags, CacheBehavior behavior)
		{
			if (flags.HasFlag(IdentityType.User))
			{
				foreach (Galdezo.Azure.User user in client.Users.List())
				{
					if (user.Enabled)
					{
						yield return GetIdentity(user);
					}
				}
			}

			if (flags.HasFlag(IdentityType.Group))
			{
				foreach (Galdezo.Azure.Group group in client.Groups.List())
				{
					yield return GetIdentity(group);
				}
			}
		}

		/// <summary>
		/// Returns null when the user has no manager, otherwise the manager wrapped as an identity.
		/// </summary>
		internal Identity GetManagerIdentity(Guid objectId)
		{
			Galdezo.Azure.User manager = client.Users.Manager(objectId);
			if (manager == null)
			{
				return null;
			}
			return GetIdentity(manager);
		}

		/// <summary>
		/// Builds the whole list before returning, unlike GetGroupMembers. EntityType.User asks for
		/// the user's memberships and any other type for the group's; the 'as Group' cast adds null
		/// for anything GetIdentity does not map to a Group.
		/// </summary>
		internal IEnumerable<Group> GetMemberGroups(EntityType type, Guid id)
		{
			List<Group> groups = new List<Group>();
			foreach (Galdezo.Azure.Group group in type == EntityType.User ? client.Users.MemberOf(id) : client.Groups.MemberOf(id))
			{
				groups.Add(GetIdentity(group) as Group);
			}
			return groups;
		}

		/// <summary>
		/// Each key is data.Name, the separator and the group GUID in default form (lowercase,
		/// hyphenated); String.Intern makes equal keys share one instance.
		/// </summary>
		internal IEnumerable<string> GetMembershipNames(EntityType type, Guid id)
		{
			List<string> names = new List<string>();
			foreach (Guid group in type == EntityType.User ? client.Users.Memberships(id) : client.Groups.Memberships(id))
			{
				names.Add(String.Intern(data.Name + Galdezo.Server.BLL.System.Separator + group.ToString()));
			}
			return names;
		}

		/// <summary>
		/// Lazy: objects come from the client only as the caller enumerates, and recursive is
		/// passed through unchanged.
		/// </summary>
		internal IEnumerable<Identity> GetGroupMembers(Guid id, bool recursive)
		{
			foreach (DirectoryObject directoryObject in client.Groups.Members(id, recursive))
			{
				yield return GetIdentity(directoryObject);
			}
		}

		/// <summary>
		/// Returns null when photos are disabled or when the client call throws for any reason,
		/// which the catch below treats like an account without a photo.
		/// </summary>
		internal byte[] GetUserPhoto(Guid id)
		{
			if (config.photo == UserPhoto.Disabled)
			{
				return null;
			}
			try
			{
				return client.Users.Photo(id);
			}
			catch // No photo set on account.
			{
			}
			return null;
		}

		/// <summary>
		/// Exchanges username and password for a token through the sign-in client. A null password
		/// is rejected unless method is Federated or NTLM. The user is then found by
		/// claimAttribute: with IdToken the ID-token claim must parse as a GUID object id;
		/// otherwise the access-token claim is used as a UPN string. A claim that is absent, empty
		/// or not a GUID in the IdToken case leaves user null and ends in the login_required error.
		/// </summary>
		public override Galdezo.Server.BLL.User Authenticate(AuthenticationMethod method, string username, string password)
		{
			if (password == null && method != AuthenticationMethod.Federated && method != AuthenticationMethod.NTLM)
			{
				throw new RestBadRequestException();
			}

			var token = federatedOAuth2.GetToken(username, password, new Dictionary<string, string>
			{
				{ OAuth2Client.Parameters.Resource, resource },
				{ OAuth2Client.Parameters.RequestedToken, OAuth2Client.RequestedToken.AccessToken }
			});
			// A null token is reported as InvalidOperationException, separately from the
			// missing-user error below.
			if (token == null)
			{
				throw new InvalidOperationException();
			}

			Galdezo.Azure.User user = null;

			if (federatedTokenType == TokenType.IdToken)
			{
				if (JsonWebToken.Parse(token.IDToken).Claims.TryGetValue(claimAttribute, out object claimValue) && Guid.TryParse(claimValue as string, out Guid objectId))
				{
					user = client.Users.Get(objectId);
				}
			}
			else
			{
				if (JsonWebToken.Parse(token.AccessToken).Claims.TryGetValue(claimAttribute, out object claimValue))
				{
					if (claimValue is string asUpn && !string.IsNullOrEmpty(asUpn))
					{
						user = client.Users.Get(asUpn);
					}
				}
			}

			// In case the token did not contain claim or indicated the user could not be found.
			if (user == null)
			{
				throw new OAuth2Exception("login_required", "The account has not been initialized for federated single sign on. Missing claim '" + claimAttribute + "' which is defined as the unique claim in the federation settings.");
			}

			return GetIdentity(user) as Galdezo.Server.BLL.User;
		}

		/// <summary>
		/// Builds the authorize redirect with login hint, account-selection prompt and resource;
		/// state and nonce are copied only when the caller supplied them. With override, a
		/// non-empty federation.Scope is sent under the response_type parameter and redirectUri is
		/// used; otherwise a token response is requested with no redirect URI.
		/// </summary>
		public override Uri Authorize(string username, Dictionary<string, string> parameters)
		{
			Dictionary<string, string> additional = new Dictionary<string, string>
			{
				{ OAuth2Client.Parameters.LoginHint, username },
				{ OAuth2Client.Parameters.Prompt, OAuth2Client.Prompt.SelectAccount },
				{ OAuth2Client.Parameters.Resource, resource }
			};

			if (parameters.TryGetValue(OAuth2Client.Parameters.State, out string state))
			{
				additional[OAuth2Client.Parameters.State] = state;
			}
			if (parameters.TryGetValue(OAuth2Client.Parameters.Nonce, out string nonce))
			{
				additional[OAuth2Client.Parameters.Nonce] = nonce;
			}

			if (config.federation?.Override == true)
			{
				if (!string.IsNullOrEmpty(config.federation.Scope))
				{
					additional[OAuth2Client.Parameters.ResponseType] = config.federation.Scope;
				}

				return federatedOAuth2.Authorize(redirectUri, (string)null, state, additional);
			}

			return federatedOAuth2.Authorize(null, OAuth2Client.ResponseType.Token, state, additional);
		}

		/// <summary>
		/// Returns the provider's LogoutURI unless federation override is on, in which case the
		/// federation one; username does not affect the result.
		/// </summary>
		public override Uri Logout(string username)
		{
			return (config.federation?.Override != true) ? LogoutURI : config.federation.LogoutURI;
		}

		/// <summary>
		/// Same claim-to-user steps as Authenticate, but the token comes from exchanging an
		/// authorization code together with the redirect URI set in Initialize.
		/// </summary>
		public override Galdezo.Server.BLL.User VerifyAuthorizationCode(string code)
		{
			var token = federatedOAuth2.GetToken(code, redirectUri, new Dictionary<string, string>
			{
				{ OAuth2Client.Parameters.Resource, resource }
			});

			if (token == null)
			{
				throw new InvalidOperationException();
			}

			Galdezo.Azure.User user = null;

			if (federatedTokenType == TokenType.IdToken)
			{
				if (JsonWebToken.Parse(token.IDToken).Claims.TryGetValue(claimAttribute, out object claimValue) && Guid.TryParse(claimValue as string, out Guid objectId))
				{
					user = client.Users.Get(objectId);
				}
			}
			else
			{
				if (JsonWebToken.Parse(token.AccessToken).Claims.TryGetValue(claimAttribute, out object claimValue))
				{
					if (claimValue is string asUpn && !string.IsNullOrEmpty(asUpn))
					{
						user = client.Users.Get(asUpn);
					}
				}
			}

			// In case the token did not contain claim or indicated the user could not be found.
			if (user == null)
			{
				throw new OAuth2Exception("login_required", "The account has not been initialized for federated single sign on. Missing claim '" + claimAttribute + "' which is defined as the unique claim in the federation settings.");
			}

			return GetIdentity(user) as Galdezo.Server.BLL.User;
		}

		/// <summary>
		/// Validates a bearer token locally, with no token request. It must be a signed JWS whose
		/// kid is in the cached key set and whose RSA signature checks. Its 'aud' must equal
		/// ClientID ignoring case, and its nbf and exp must bracket the current Unix time; the user
		/// is then loaded by the 'oid' claim.
		/// </summary>
		public override Galdezo.Server.BLL.User VerifyAuthorizationAccessToken(string accessToken)
		{
			JsonWebToken jwt = JsonWebToken.Parse(accessToken);
			if (!(jwt is JsonWebSignature signature))
			{
				throw new InvalidOperationException();
			}

			if (string.IsNullOrEmpty(signature.Header.KeyId))
			{
				throw new InvalidOperationException("Missing key reference in JWS header.");
			}

			// A kid that is not in the dictionary returned by publicKeys.Value() is rejected here.
			if (!publicKeys.Value().TryGetValue(signature.Header.KeyId, out RSACryptoServiceProvider key))
			{
				throw new InvalidOperationException("The key being referenced is not supported.");
			}

			try
			{
				signature.VerifySignature(key);
			}
			catch
			{
				throw new InvalidOperationException("The signature in the JWS header does not match the JWS body.");
			}

			// Verify audience
			if (!jwt.Claims.TryGetValue("aud", out object audience) || string.IsNullOrEmpty(audience as string) || !ClientID.Equals(audience as string, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("In order for the access token to be valid for this provider, the 'aud' claim has to match the application client id.");
			}

			// Verify expiration Time
			long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// Example: at now = 1,700,000,000, nbf 1,699,999,000 and exp 1,700,003,600 pass; nbf
			// equal to now and exp equal to now also pass, since only a strictly later nbf or a
			// strictly earlier exp fails.
			if (!jwt.Claims.TryGetValue("nbf", out object notBefore))
			{
				throw new InvalidOperationException("Missing 'nbf' claim in JWT.");
			}
			if (Convert.ToInt64(notBefore) > now)
			{
				throw new InvalidOperationException("Expired JWT.");
			}
			if (!jwt.Claims.TryGetValue("exp", out object expires))
			{
				throw new InvalidOperationException("Missing 'exp' claim in JWT.");
			}
			if (Convert.ToInt64(expires) < now)
			{
				throw new InvalidOperationException("Invalid JWT.");
			}

			Galdezo.Azure.User user = null;
			// oid is passed to the client as a string; a missing, empty or non-string oid leaves
			// user null and leads to login_required.
			if (jwt.Claims.ContainsKey("oid"))
			{
				if (jwt.Claims["oid"] is string asOid && !string.IsNullOrEmpty(asOid))
				{
					user = client.Users.Get(asOid);
				}
			}

			// In case the token did not contain claim or indicated the user could not be found.
			if (user == null)
			{
				throw new OAuth2Exception("login_required", "The account has not been initialized for alternative single sign on.");
			}

			return GetIdentity(user) as Galdezo.Server.BLL.User;
		}

		/// <summary>
		/// Only GroupMembership write mode allows changes; any other mode is refused with status
		/// 500 before the client is called, and the bool result comes straight from the client.
		/// </summary>
		internal bool AddGroupMember(Guid parent, Guid child)
		{
			if (config.write != WriteMode.GroupMembership)
			{
				throw new RestException(HttpStatusCode.InternalServerError, "Unsupported", "This identity source (Azure AD) is not configured for writing.");
			}

			return client.Groups.AddMember(parent, child);
		}

		/// <summary>
		/// Same write-mode gate as AddGroupMember, then the removal is delegated to the client.
		/// </summary>
		internal bool RemoveGroupMember(Guid parent, Guid child)
		{
			if (config.write != WriteMode.GroupMembership)
			{
				throw new RestException(HttpStatusCode.InternalServerError, "Unsupported", "This identity source (Azure AD) is not configured for writing.");
			}

			return client.Groups.RemoveMember(parent, child);
		}
	}
}
