using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Security.Claims;
using Galdezo.WebServer;
using Galdezo.Server.IdentityProvider;
using Galdezo.Json;
using Galdezo.Server.Auth;
using Galdezo.Server.BLL;
using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.Logger;
using ComponentSpace.SAML2.Bindings;
using ComponentSpace.SAML2;
using Galdezo.Server.IdentityProvider.Abstract;

namespace Galdezo.Server.IdentityProvider.Saml2
{
    /// <summary>
    /// A profile for Saml2
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    [RestResource]
    public class Profile : EmbeddedEntity<Guid>
    {
        /// <summary>
        /// Name of the saml2 provider configuration
        /// </summary>
        [JsonProperty]
        [RestProperty(Required = true, Nullable = false)]
        public String Name { get; set; }

        /// <summary>
        /// The description of the saml2 provider configuration
        /// </summary>
        [JsonProperty]
        [RestProperty(Required = false, Nullable = true)]
        public String Description { get; set; } = null;

        /// <summary>
        /// The attributes to return
        /// </summary>
        [JsonProperty]
        [RestProperty]
        public EmbeddedEntitySet<System.Guid, ProfileAttribute> Attributes { get; private set; } = new EmbeddedEntitySet<System.Guid, ProfileAttribute>();

        public Profile() : base()
        {
            id = Guid.NewGuid();
        }

        /// <summary>
        /// Called when the parent has been set
        /// </summary>
        protected override void PostParentSet()
        {
            Attributes.SetParent(this);
        }
    }

    /// <summary>
    /// An attribute recognized and preprovisioned by the provider
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    [RestResource]
    public class ProfileAttribute : EmbeddedEntity<Guid>
    {
        /// <summary>
        /// Name of attribute
        /// </summary>
        [JsonProperty]
        [RestProperty(Required = true, Nullable = false)]
        public String Name { get; set; }

        /// <summary>
        /// Determines whether the NameFormat element of an attribute in the AttributeStatement is other than "urn:oasis:names:tc:SAML:2.0:attrname-format:unspecified"
        /// </summary>
        [JsonProperty]
        [RestProperty(Required = false, Nullable = true)]
        public AttributeNameFormat NameFormat { get; set; }

        /// <summary>
        /// The nameformaturi
        /// </summary>
        [JsonProperty]
        public String nameFormatUri;

        /// <summary>
        /// The nameformaturi
        /// </summary>
        [RestProperty(Required = false, Nullable = true)]
        public String NameFormatUri
        {
            get
            {
                switch (NameFormat)
                {
                    case AttributeNameFormat.Unspecified:
                        return Constants.AttributeNameFormat.Unspecified;

                    case AttributeNameFormat.Uri:
                        return Constants.AttributeNameFormat.Uri;

                    case AttributeNameFormat.Custom:
                        return nameFormatUri;

                    default:
                        return null;
                }
            }
            set
            {
                nameFormatUri = value;
            }
        }

        /// <summary>
        /// Determines whether the FriendlyName attribute in the AttributeStatement
        /// </summary>
        [JsonProperty]
        [RestProperty(Required = false, Nullable = true)]
        public String FriendlyName { get; set; }

        /// <summary>
        /// The idp attribute to send
        /// </summary>
        [JsonProperty]
        [RestProperty(Required = true, Nullable = true)]
        public IdpAttribute Attribute { get; set; }

        public ProfileAttribute() : base()
        {
            id = Guid.NewGuid();
        }
    }


}
