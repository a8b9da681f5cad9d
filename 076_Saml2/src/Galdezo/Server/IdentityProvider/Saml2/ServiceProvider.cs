/*
 * Defines the REST and JSON model of a SAML2 service provider embedded in an identity Provider,
 * plus two internal records used during sign-on and logout. ServiceProvider keeps its certificate
 * and profile as nullable GUID fields and resolves them to objects on each read.
 * ServiceProviderSession tracks per-session expirations for one name identifier and derives an
 * overall expiry from them, pruning expired entries whenever it recomputes. SloResponseData
 * captures the issuing service provider and the status code of a received logout response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Metadata;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.BLL;

namespace Galdezo.Server.IdentityProvider.Saml2
{
    [RestResource]
    [JsonObject(MemberSerialization.OptIn)]
	public class ServiceProvider : EmbeddedEntity<Guid>
    {
        #region Properties
        /// <summary>
        /// These IDs are what gets serialized behind SigningCertificate and Profile. The object
        /// properties carry no JsonProperty under opt-in serialization, so only these GUIDs
        /// persist.
        /// </summary>
        [JsonProperty]
        public Guid? signingCertificateId;

        [JsonProperty]
        public Guid? profileId;

        protected override AuthorizationType Authorization
        {
        	get { return AuthorizationType.Self; }
        }

        [JsonProperty]
        [RestProperty( Required = true, Nullable = false )]
        public string EntityId { get; set; }

        [JsonProperty]
        [RestProperty( Required = true, Nullable = false )]
        public string Name { get; set; }

        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string MetadataUrl { get; set; }

        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string MetadataXml { get; set; }


        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string SsoHttpPostUrl { get; set; }

        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string SsoHttpRedirectUrl { get; set; }

        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string SloHttpPostUrl { get; set; }

        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string SloHttpRedirectUrl { get; set; }

        [JsonProperty]
        [RestProperty( Required = false, Nullable = true )]
        public string MetadataSource { get; set; } = "manual";


        [RestProperty( Required = false, Nullable = true )]
        public Certificate SigningCertificate
        {
            get
            {
                if ( !signingCertificateId.HasValue )
                {
                    return null;
                }

                // Looks the certificate up in the current environment's zone using
                // EnvironmentContext.System rather than the caller's context, afresh on each read.
                return EnvironmentContext.Current.Zone.Certificates.Get( EnvironmentContext.System, signingCertificateId.Value, Cache.CacheBehavior.Default, Cache.CacheAccess.Read );
            }
            set
            {
                // Assigning null clears the ID, so the certificate link can be removed through
                // this setter.
                signingCertificateId = value?.ID;
            }
        }

        [RestProperty( Required = false, Nullable = true )]
        public Profile Profile
        {
            get
            {
                if ( !profileId.HasValue )
                {
                    return null;
                }

                // Profiles belong to the parent Provider, so without one a set profileId still
                // yields null.
                if ( !( Parent is Provider provider ) )
                {
                    return null;
                }

                return provider.Profiles.Get( profileId.Value, CacheBehavior.Default, CacheAccess.Read );
            }
            set
            {
                // Unlike SigningCertificate, null leaves the existing profileId untouched, so this
                // setter cannot unlink a profile.
                if ( value == null )
                {
                    return;
                }

                this.profileId = value.ID;
            }
        }

        [JsonProperty]
        [RestProperty( Required = true, Nullable = true )]
        public Provider.NameIdFormat NameIdFormat { get; set; }

        [JsonProperty]
        [RestProperty( Required = true, Nullable = true )]
        public IdpAttribute NameId { get; set; }

        [JsonProperty]
        [RestProperty( Required = false )]
        public bool UseConsumerUrl { get; set; } = false;

        [JsonProperty]
        [RestProperty( Required = false )]
        public bool DoFullLogout { get; set; } = true;

        [JsonProperty]
        [RestProperty( Required = false )]
        public bool CustomLogoutEnabled { get; set; } = false;

        [JsonProperty]
        [RestProperty( Required = false )]
        public string CustomLogoutUrl { get; set; } = null;

        [JsonProperty]
        [RestProperty( Required = false )]
        public bool CustomLogoutReporting { get; set; } = false;

        [JsonProperty]
        [RestProperty( Required = false )]
        public bool EmbeddedLogoutSupported { get; set; } = true;

        [JsonProperty]
        [RestProperty( Required = false )]
        public bool CustomLogoutSecure { get; set; } = false;

        [JsonProperty]
        [RestProperty( Required = false )]
        public Script<EnvironmentContext> AccessScript { get; set; } = null;
        #endregion

        public ServiceProvider()
		{
            // Each new instance gets a fresh random ID.
            this.id = Guid.NewGuid();
		}
    }

    [JsonObject( MemberSerialization.OptOut )]
	internal class ServiceProviderSession
	{
		public string NameId { get; set; }

		public Provider.NameIdFormat NameIdFormat { get; set; }

		public DateTime? NotOnOrAfter { get; set; }

		public Dictionary<string, DateTime?> Sessions { get; set; } = new Dictionary<string, DateTime?>();

		/// <summary>
		/// Adds or overwrites the expiry for id, where null means no expiry, then recomputes
		/// NotOnOrAfter.
		/// </summary>
		public void SetSession( string id, DateTime? notOnOrAfter = null )
		{
			Sessions[ id ] = notOnOrAfter;
			Update();
		}

		public void RemoveSession( string id )
		{
			Sessions.Remove( id );
			Update();
		}

		/// <summary>
		/// Recomputes NotOnOrAfter from scratch as the latest expiry among unexpired sessions,
		/// unless some session has no expiry, in which case it ends up null. Expired entries are
		/// collected and removed after the loop because a Dictionary cannot be changed while it is
		/// enumerated. Example: with A expiring in 10 minutes, B in 30 and C 5 minutes ago, C is
		/// removed and NotOnOrAfter becomes B's time. Adding D with null then makes NotOnOrAfter
		/// null.
		/// </summary>
		public void Update()
		{
			List<string> remove = new List<string>();

			NotOnOrAfter = null;
			bool fullLogout = false;

			foreach ( KeyValuePair<string, DateTime?> session in Sessions )
			{
				// Null indicates no expiration.
				if ( !session.Value.HasValue )
				{
					NotOnOrAfter = null;
					fullLogout = true;
					continue;
				}

				DateTime sessionExpiration = session.Value.Value;

				// Session is expired.  Mark for removal.
				if ( sessionExpiration.CompareTo( DateTime.UtcNow ) < 0 )
				{
					remove.Add( session.Key );
				}
				// Track the latest expiration.
				else if ( !fullLogout )
				{
					if ( NotOnOrAfter.HasValue && sessionExpiration.CompareTo( NotOnOrAfter.Value ) <= 0 )
					{
						continue;
					}

					NotOnOrAfter = session.Value;
				}
			}

			foreach ( string id in remove )
			{
				Sessions.Remove( id );
			}
		}

		[JsonProperty( Ignore = IgnoreCondition.Always )]
		public bool IsValid
		{
			// Reading this calls Update, so it also drops expired sessions. The JsonProperty
			// ignore keeps it out of serialized output.
			get
			{
				if ( Sessions.Count == 0 )
				{
					return false;
				}

				Update();

				if ( !NotOnOrAfter.HasValue )
				{
					return true;
				}

				return NotOnOrAfter.Value.CompareTo( DateTime.UtcNow ) > 0;
			}
		}
	}

    [JsonObject( MemberSerialization.OptOut )]
	internal class SloResponseData
    {
        public Guid Id { get; set; } = Guid.Empty;
        public Guid ServiceProviderId { get; set; }
        public string Code { get; set; }

        public SloResponseData() {}

        /// <summary>
        /// Accepts only a message already classified as LogoutResponse. The responding service
        /// provider is found among idp's service providers by the response issuer, and an unknown
        /// issuer is rejected before any field is set.
        /// </summary>
        public SloResponseData( Provider idp, SamlInboundMessage message )
        {
	        if ( message.MessageKind != SAMLIdentifiers.MessageType.LogoutResponse || !( new ComponentSpace.SAML2.Protocols.LogoutResponse( message.Message ) is ComponentSpace.SAML2.Protocols.LogoutResponse response ) )
	        {
		        throw new RestException( System.Net.HttpStatusCode.BadRequest, "Bad Request", "Malformed Message" );
	        }

            ServiceProvider sp = idp.FindServiceProviderByEntityId( response.Issuer.NameIdentifier );

            if ( sp == null )
            {
				throw new RestException( HttpStatusCode.BadRequest, "Bad Request", "Unknown ServiceProvider" );
            }

            // A new random Id is assigned to each response, alongside the provider ID and the
            // top-level SAML status code.
            this.Id = Guid.NewGuid();
            this.ServiceProviderId = sp.ID;
            this.Code = response.Status.StatusCode.Code;
        }
    }
}
