/*
 * Implements a SAML 2.0 identity provider whose configuration is kept as JSON in the stored
 * record's Settings text: Initialize deserializes it into a Config object, the REST properties
 * read and write that object, and Flush serializes it back before the base class saves. Service
 * providers and profiles live in embedded sets inside the Config. Service providers are created or
 * refreshed from SAML metadata taken from a URL, inline XML or an uploaded file. Every such path
 * goes through InternalUpdateServiceProviderFromXml, which fills in endpoints, signing certificate
 * and NameID settings. UpdateAttributes keeps the signing-certificate attribute entries in line
 * with the configured certificate IDs, and ExportMetadata serves this provider's own metadata
 * document.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ComponentSpace.SAML2.Metadata;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentityProvider.Saml2.Attributes;
using Galdezo.Server.DAL;
using Galdezo.WebServer;
using IdentityProvider = Galdezo.Server.BLL.IdentityProvider;
using Certificate = Galdezo.Server.BLL.Certificate;
using Entities = Galdezo.Server.BLL.Entities;
using User = Galdezo.Server.IdentityProvider.Saml2.Attributes.User;
using Zone = Galdezo.Server.BLL.Zone;
using Galdezo.Logger;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace Galdezo.Server.IdentityProvider.Saml2
{
    public class Provider : BLL.IdentityProvider
    {
        /// <summary>
        /// Choices for the NameID format sent to a service provider, turned into SAML URNs by
        /// GetNameIdFormatString.
        /// </summary>
        public enum NameIdFormat
        {
            Transient,
            Persistent,
            Unspecified,
            WindowsDomainQualifiedName,
            EmailAddress,
        }

        public static string GetNameIdFormatString(NameIdFormat nameIdFormat)
        {
            // Unspecified has no case of its own and falls to the default, as does any value
            // outside the enum.
            switch (nameIdFormat)
            {
                case NameIdFormat.Transient: return "urn:oasis:names:tc:SAML:2.0:nameid-format:transient";
                case NameIdFormat.Persistent: return "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent";
                case NameIdFormat.WindowsDomainQualifiedName: return "urn:oasis:names:tc:SAML:1.1:nameid-format:WindowsDomainQualifiedName";
                case NameIdFormat.EmailAddress: return "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
                default: return "urn:oasis:names:tc:SAML:2.0:nameid-format:unspecified";
            }
        }

        /// <summary>
        /// Every public field below is written into data.Settings by Flush and read back by
        /// Initialize, so a rename or type change here changes what stored settings deserialize
        /// into.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptOut)]
        public class Config
        {
            public bool requestMetadata = true;
            public bool ssoHttpPost = true;
            public bool ssoHttpRedirect = false;
            public bool ssoRequireSigning = false;
            public bool sloHttpPost = true;
            public bool sloHttpRedirect = true;
            public bool sloRequireSigning = false;
            public uint sessionValidFor = 0;
            public Guid? signingCertificateId = null;
            /// <summary>
            /// Both sets start empty, so a fresh Config or a blank Settings string still gives
            /// Initialize non-null collections to call SetParent on.
            /// </summary>
            public EmbeddedEntitySet<Guid, ServiceProvider> serviceProviders = new EmbeddedEntitySet<Guid, ServiceProvider>();
            public EmbeddedEntitySet<Guid, Profile> profiles = new EmbeddedEntitySet<Guid, Profile>();
        }

        /// <summary>
        /// Replaced as a whole in Initialize, so references to the old Config object do not see
        /// later loads.
        /// </summary>
        internal Config settings = new Config();

        /// <summary>
        /// Used for a new provider, whose backing record starts with Type "saml2" and no Settings,
        /// so Initialize falls back to default Config values.
        /// </summary>
        public Provider() : base(new DAL.IdentityProvider{ Type = "saml2" })
        {
        }

        public Provider(DAL.IdentityProvider data) : base(data)
        {
        }

        protected override void Initialize()
        {
            // An empty or null Settings string gives all defaults instead of a parse attempt.
            if (string.IsNullOrEmpty(this.data.Settings))
            {
                this.settings = new Config();
            }
            else
            {
                this.settings = Json.JsonSerializer.FromString<Config>(this.data.Settings, this.contract);
            }
            // Settings must be loaded before this point, because the embedded sets being parented
            // belong to the freshly loaded Config and not to the object created by the field
            // initializer.
            this.ServiceProviders.SetParent(this);
            base.Initialize();
            this.Profiles.SetParent(this);
        }

        protected override void Flush()
        {
            // Settings are serialized before the base Flush so the record it persists already
            // holds the current Config values.
            this.data.Settings = Json.JsonSerializer.ToString(this.settings, this.contract);
            base.Flush();
        }

        /// <summary>
        /// Reconciles attribute entries named "SigningCertificate" (provider level) and
        /// "SigningCertificate &lt;service provider id&gt;" (per service provider) with the
        /// certificate IDs in the settings. The first pass deletes entries whose owner no longer
        /// has a certificate and records the ones whose LinkID still matches. The second pass calls
        /// Set for every configured certificate whose entry was not recorded as matching.
        /// </summary>
        protected override void UpdateAttributes()
        {
            var validAttributeIDs = new HashSet<string>();

            foreach (var attribute in this.Attributes.List(EnvironmentContext.System))
            {
                // The prefix test includes the trailing space, so the provider-level ID
                // "SigningCertificate" never takes this branch and is handled by the else-if
                // below.
                if (attribute.ID.StartsWith("SigningCertificate "))
                {
                    Guid serviceProviderId;
                    // If no Guid can be parsed from this part of the ID, the entry is neither
                    // deleted nor recorded as matching.
                    if (!Guid.TryParse(attribute.ID.Substring(22), out serviceProviderId))
                    {
                        continue;
                    }
                    var ServiceProvider = this.ServiceProviders.Get(serviceProviderId, Cache.CacheBehavior.Default, Cache.CacheAccess.Read);
                    // Covers both a service provider that no longer exists (null from Get) and one
                    // that no longer has a signing certificate; in either case the entry is
                    // removed.
                    if (ServiceProvider?.signingCertificateId == null)
                    {
                        attribute.Delete();
                        continue;
                    }
                    // A LinkID pointing at another certificate is not deleted here; leaving it out
                    // of validAttributeIDs makes the second loop call Set for this ID with the
                    // current certificate.
                    if (!ServiceProvider.signingCertificateId.Equals(attribute.LinkID))
                    {
                        continue;
                    }

                    validAttributeIDs.Add(attribute.ID);
                }
                else if (attribute.ID.Equals("SigningCertificate"))
                {
                    if (this.settings.signingCertificateId == null)
                    {
                        attribute.Delete();
                        continue;
                    }

                    if (!this.settings.signingCertificateId.Equals(attribute.LinkID))
                    {
                        continue;
                    }

                    validAttributeIDs.Add(attribute.ID);
                }
            }

            // Set runs when a provider certificate is configured and no entry matched it, whether
            // the entry was missing or linked to another certificate.
            if (this.settings.signingCertificateId != null && !validAttributeIDs.Contains("SigningCertificate"))
            {
                this.Attributes.Set("SigningCertificate", Entities.Get<Certificate>(EnvironmentContext.System, this.settings.signingCertificateId.Value));
            }

            // Each service provider with a certificate gets an ID of "SigningCertificate "
            // followed by its Guid, the same form the first loop looks for.
            foreach (var ServiceProvider in this.ServiceProviders.List(EnvironmentContext.System))
            {
                if (ServiceProvider.signingCertificateId != null)
                {
                    var ID = "SigningCertificate " + ServiceProvider.ID.ToString();
                    if (!validAttributeIDs.Contains(ID))
                    {
                        this.Attributes.Set(ID, Entities.Get<Certificate>(EnvironmentContext.System, ServiceProvider.signingCertificateId.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Only the certificate ID is stored in the settings; the getter resolves it on every read
        /// against the certificates of the Zone this provider belongs to.
        /// </summary>
        [RestProperty]
        public Certificate SigningCertificate
        {
            get
            {
                if (this.settings.signingCertificateId == null)
                {
                    return null;
                }
                return this.Find<Zone>().Certificates.Get(EnvironmentContext.System, (Guid)this.settings.signingCertificateId, Cache.CacheBehavior.Default);
            }
            // Assigning null clears the stored ID. The linked attribute entry only changes when
            // UpdateAttributes next runs.
            set => this.settings.signingCertificateId = value == null ? null : (Guid?)value.ID;
        }

        /// <summary>
        /// Yields e.g. "/IdP/IdentityProviders/&lt;provider guid&gt;/" and is appended to the
        /// request's scheme and host in ExportMetadata.
        /// </summary>
        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public override string RelativeBaseUrl => $"/IdP/IdentityProviders/{this.ID.ToString()}/";

        [RestProperty]
        public bool RequestMetadata
        {
            get => this.settings.requestMetadata;
            set => this.settings.requestMetadata = value;
        }

        [RestProperty]
        public bool SsoHttpPost
        {
            get => this.settings.ssoHttpPost;
            set => this.settings.ssoHttpPost = value;
        }

        [RestProperty]
        public bool SsoHttpRedirect
        {
            get => this.settings.ssoHttpRedirect;
            set => this.settings.ssoHttpRedirect = value;
        }

        [RestProperty]
        public bool SsoRequireSigning
        {
            get => this.settings.ssoRequireSigning;
            set => this.settings.ssoRequireSigning = value;
        }

        [RestProperty]
        public bool SloHttpPost
        {
            get => this.settings.sloHttpPost;
            set => this.settings.sloHttpPost = value;
        }

        [RestProperty]
        public bool SloHttpRedirect
        {
            get => this.settings.sloHttpRedirect;
            set => this.settings.sloHttpRedirect = value;
        }

        [RestProperty]
        public bool SloRequireSigning
        {
            get => this.settings.sloRequireSigning;
            set => this.settings.sloRequireSigning = value;
        }

        [RestProperty]
        public uint SessionValidFor
        {
            get => this.settings.sessionValidFor;
            set => this.settings.sessionValidFor = value;
        }

        [RestProperty]
        public EmbeddedEntitySet<Guid, ServiceProvider> ServiceProviders => this.settings.serviceProviders;

        /// <summary>
        /// Looks a service provider up by its internal Guid. An unknown ID is logged as an error
        /// and null is returned, so callers must handle null.
        /// </summary>
        internal ServiceProvider GetServiceProvider(Guid ID)
        {
            var serviceProvider = this.settings.serviceProviders?.Get(ID);
            if (serviceProvider == null)
            {
                LogManager.Write(LogLevel.Error, "Request for an unknown or unconfigured ServiceProvider ID [" + ID + "] for IdentityProvider [" + this.ID + "]. Either update this IdentityProvider to include the Service Provider trust, or determine why an unknown Identity Provider is being specified.");
            }

            return serviceProvider;
        }

        internal ServiceProvider FindServiceProviderByEntityId(string entityId)
        {
            // A null or empty entityId always yields null with an error log, which also lets the
            // import methods pass an EntityId that was never set.
            if (string.IsNullOrEmpty(entityId) || this.settings.serviceProviders == null)
            {
                LogManager.Write(LogLevel.Error, "Request for an unknown or unconfigured ServiceProvider EntityId ["+ entityId + "]. Either update this IdentityProvider to include the ServiceProvider trust, or determine why an unknown Identity Provider is being specified.");
                return null;
            }

            foreach (var serviceProvider in this.settings.serviceProviders.List())
            {
                if (serviceProvider.EntityId != null && serviceProvider.EntityId.Equals(entityId, StringComparison.OrdinalIgnoreCase))
                {
                    return serviceProvider;
                }
            }

            LogManager.Write(LogLevel.Error, "ServiceProvider with ID [" + entityId + "] is not added to the configured list of ServiceProviders for IdentityProvider [" + this.ID + "]. Either update this IdentityProvider to include the ServiceProvider trust, or determine why an unknown Identity Provider is being specified.");
            return null;
        }


        [RestProperty]
        public EmbeddedEntitySet<Guid, Profile> Profiles => this.settings.profiles;

        /// <summary>
        /// Parses SAML metadata and writes its entity ID, endpoint URLs, signing certificate and
        /// NameID settings into sp, then returns the same object. It does not commit sp; callers
        /// record the metadata source and commit. Every parse or validation failure is raised as a
        /// RestException with status 400 and its own code.
        /// </summary>
        public ServiceProvider InternalUpdateServiceProviderFromXml(ServiceProvider sp, string data)
        {
            var xml = data.Trim();
            // With XmlResolver set to null, external resources such as DTDs are not fetched while
            // the document loads.
            var xmlDocument = new XmlDocument
            {
                XmlResolver = null, PreserveWhitespace = true,
            };
            try
            {
                xmlDocument.LoadXml(xml);
            }
            catch (Exception ex)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010019", "", new Dictionary<string, dynamic>
                {
                    {
                        "xml-error", ex.Message
                    }
                });
            }

            EntityDescriptor entityDescriptor = null;
            // An EntitiesDescriptor root can hold several entities, so the one to use is picked by
            // the EntityId already on sp. A new service provider without an EntityId cannot be
            // imported from such a document.
            if (EntitiesDescriptor.IsValid(xmlDocument.DocumentElement))
            {
                if (string.IsNullOrEmpty(sp.EntityId))
                {
                    throw new RestException(HttpStatusCode.BadRequest, "00010030", "Unable to import metadata with multiple entity descriptors until after the EntityId has been entered.");
                }

                var entities = new EntitiesDescriptor(xmlDocument.DocumentElement);
                foreach (var e in entities.EntityDescriptors)
                {
                    // Matching here ignores case, while the check after the branch compares the
                    // chosen entity's ID to sp.EntityId case-sensitively.
                    if (e.EntityID.URI.Equals(sp.EntityId, StringComparison.OrdinalIgnoreCase))
                    {
                        entityDescriptor = e;
                        break;
                    }
                }

                if (entityDescriptor == null)
                {
                    throw new RestException(HttpStatusCode.BadRequest, "00010100", "Unable to identify the specified Entity in the metadata xml.", new Dictionary<string, dynamic>()
                    {
                        {"entityId", sp.EntityId}
                    });
                }
            }
            else if (EntityDescriptor.IsValid(xmlDocument.DocumentElement))
            {
                entityDescriptor = new EntityDescriptor(xmlDocument.DocumentElement);
            }
            else
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010016", "Unable to parse the specified metadata xml.");
            }

            var entityId = entityDescriptor.EntityID.URI;
            // The first import adopts the metadata's entity ID. Later updates must carry exactly
            // the same ID, with ordinal, case-sensitive comparison.
            if (string.IsNullOrEmpty(sp.EntityId))
            {
                sp.EntityId = entityId;
            }
            else if (!sp.EntityId.Equals(entityId))
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010102", "Specified metadata entity does not match the specified entity id", new Dictionary<string, dynamic>()
                {
                    {"entityId", entityId}
                });
            }

            // All four endpoint URLs are cleared first, so a binding that the new metadata no
            // longer lists ends up null instead of keeping its old value.
            sp.SsoHttpPostUrl = null;
            sp.SsoHttpRedirectUrl = null;
            sp.SloHttpPostUrl = null;
            sp.SloHttpRedirectUrl = null;

            var foundSpsso = false;
            foreach (var spSsoDescriptor in entityDescriptor.SPSSODescriptors)
            {
                // Only SP SSO descriptors whose protocol support list contains the SAML 2.0
                // protocol URN as a substring count. The others are ignored and do not change
                // foundSpsso.
                if (spSsoDescriptor.ProtocolSupportEnumeration.IndexOf("urn:oasis:names:tc:SAML:2.0:protocol", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    if (foundSpsso)
                    {
                        throw new RestException(HttpStatusCode.BadRequest, "00010008",
                            "More than one SP SSO descriptor is available from the specified metadata.");
                    }

                    foundSpsso = true;

                    // For each binding the first location is taken, and a later one replaces it
                    // only when it is marked default. Example: POST services A, B (default) and C
                    // give B; with two defaults, the last one wins.
                    foreach (var consumerExtType in spSsoDescriptor.AssertionConsumerServices)
                    {
                        if (consumerExtType.Binding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.OrdinalIgnoreCase))
                        {
                            if ((sp.SsoHttpPostUrl == null) || consumerExtType.IsDefault)
                            {
                                sp.SsoHttpPostUrl = consumerExtType.Location;
                            }
                        }
                        else if (consumerExtType.Binding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
                        {
                            if ((sp.SsoHttpRedirectUrl == null) || consumerExtType.IsDefault)
                            {
                                sp.SsoHttpRedirectUrl = consumerExtType.Location;
                            }
                        }
                    }

                    // Logout endpoints have no default handling: the first location listed for
                    // each binding is kept.
                    foreach (var consumerExtType in spSsoDescriptor.SingleLogoutServices)
                    {
                        if (consumerExtType.Binding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.OrdinalIgnoreCase))
                        {
                            if (sp.SloHttpPostUrl == null)
                            {
                                sp.SloHttpPostUrl = consumerExtType.Location;
                            }
                        }
                        else if (consumerExtType.Binding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
                        {
                            if (sp.SloHttpRedirectUrl == null)
                            {
                                sp.SloHttpRedirectUrl = consumerExtType.Location;
                            }
                        }
                    }

                    var certificates = EnvironmentContext.Current.Zone.Certificates;

                    X509Certificate2 foundCert = null;
                    // foundCert is shared across all key descriptors. A certificate under a
                    // descriptor whose Use is "signing" always replaces it, while one with no Use
                    // is taken only when nothing has been found yet.
                    foreach (var keyDescriptor in spSsoDescriptor.KeyDescriptors)
                    {
                        if (keyDescriptor.KeyInfo != null)
                        {
                            var keyInfo = new KeyInfo();
                            keyInfo.LoadXml(keyDescriptor.KeyInfo);
                            foreach (KeyInfoClause clause in keyInfo)
                            {
                                var dataClause = (KeyInfoX509Data) clause;
                                foreach (X509Certificate2 cert in dataClause.Certificates)
                                {
                                    if (string.IsNullOrEmpty(keyDescriptor.Use) && (foundCert == null) || string.Equals(keyDescriptor.Use, "signing", StringComparison.OrdinalIgnoreCase))
                                    {
                                        foundCert = cert ?? foundCert;
                                    }
                                }
                            }

                            if (foundCert != null)
                            {
                                try
                                {
                                    // A certificate already in the current zone with the same
                                    // thumbprint is reused instead of being added again.
                                    var existingcert = certificates.GetByThumbprint(EnvironmentContext.Current, foundCert.Thumbprint, Cache.CacheBehavior.Default).FirstOrDefault();
                                    if (existingcert != null)
                                    {
                                        sp.SigningCertificate = existingcert;
                                    }
                                    else
                                    {
                                        // Only the certificate's raw bytes are stored, with a
                                        // fixed description that marks it as coming from a
                                        // metadata import.
                                        var newcert = new Certificate
                                        {
                                            Description = "From import of metadata file",
                                            RawData = foundCert.GetRawCertData(),
                                        };
                                        certificates.Add(newcert);
                                        sp.SigningCertificate = newcert;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the lookup, creation or assignment above, not
                                    // only in parsing, is reported as this one 400 error with the
                                    // exception message.
                                    throw new RestException(HttpStatusCode.BadRequest, "00010022",
                                        "Failed to load SSO Signing Certificate from provided descriptor.", new Dictionary<string, dynamic>()
                                        {
                                            {"ex", ex.Message},
                                        });
                                }
                            }
                        }
                    }

                    // NameID settings are chosen only when the service provider has none yet, so a
                    // NameID configured earlier survives a metadata refresh.
                    if (sp.NameId == null)
                    {
                        var nameIdFormat = NameIdFormat.Transient;
                        // Precedence over the advertised formats: Transient stops the scan at
                        // once, Persistent replaces EmailAddress, and EmailAddress is taken only
                        // if Persistent was not already chosen. Examples: [email, persistent]
                        // gives Persistent, [email] gives EmailAddress, [persistent, transient]
                        // gives Transient, and only unrecognised formats leave the Transient
                        // default.
                        foreach (var format in spSsoDescriptor.NameIDFormats)
                        {
                            if (format == GetNameIdFormatString(NameIdFormat.Transient))
                            {
                                nameIdFormat = NameIdFormat.Transient;
                                break;
                            }

                            if (format == GetNameIdFormatString(NameIdFormat.Persistent))
                            {
                                nameIdFormat = NameIdFormat.Persistent;
                            }
                            else if (format == GetNameIdFormatString(NameIdFormat.EmailAddress) && nameIdFormat != NameIdFormat.Persistent)
                            {
                                nameIdFormat = NameIdFormat.EmailAddress;
                            }
                        }

                        sp.NameIdFormat = nameIdFormat;
                        switch (nameIdFormat)
                        {
                            case NameIdFormat.Persistent:
                                sp.NameId = new Persistent();
                                break;
                            case NameIdFormat.EmailAddress:
                                // The email format sends the user's Mail attribute as the NameID
                                // value.
                                sp.NameId = new User{ Attribute=UserAttribute.Mail };
                                break;
                            default:
                            case NameIdFormat.Transient:
                                sp.NameId = new Transient();
                                break;
                        }
                    }
                }
            }

            // Reached with foundSpsso false when the metadata had no SP SSO descriptor for SAML
            // 2.0.
            if (!foundSpsso)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010011", "No SP SingleSignOnService is available from the specified metadata.");
            }

            return sp;
        }
        

        /**
         * This rest method is used to fetch new metadata for a service using the
         * information from a given URL.
         */
        [RestOperation(Type = RestOperationKind.Function)]
        public ServiceProvider UpdateServiceProviderFromUrl(string entityId, string url)
        {
            // The service provider must already be configured under this entity ID (matched
            // ignoring case); otherwise the call fails before any download.
            var sp = this.FindServiceProviderByEntityId(entityId);

            if (sp == null)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010013", "Service Provider not found.", new Dictionary<string, dynamic>
                {
                    {"id", entityId}
                });
            }

            Uri uri = null;
            // A malformed URL makes the Uri constructor throw. That exception is swallowed,
            // leaving uri null so the check below reports it as the URL-format error.
            try
            {
                uri = new Uri(url);
            }
            catch { }
            if ((uri == null) || !uri.IsAbsoluteUri || (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010017", "The specified metadata file URL must be a fully qualified http or https address.");
            }

            byte[] data;
            try
            {
                using (var client = new WebClient())
                {
                    data = client.DownloadData(uri);
                }
            }
            catch (Exception ex)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010009", "Failed to retrieve metadata file from provided URL.", new Dictionary<string, dynamic>
                {
                    {"ex", ex.Message}
                });
            }


            // The downloaded bytes are always decoded as UTF-8, whatever encoding the response or
            // the XML declaration names.
            var xml = Encoding.UTF8.GetString(data);
            
            // The metadata is applied before the source fields are set, so a parse failure throws
            // and leaves MetadataSource, MetadataUrl and MetadataXml as they were.
            this.InternalUpdateServiceProviderFromXml(sp, xml);

            sp.MetadataSource = "URL";
            // The normalized form of the parsed Uri is stored, which may differ in detail from the
            // string passed in.
            sp.MetadataUrl = uri.ToString();
            sp.MetadataXml = xml;
            sp.Commit();

            return sp;
        }

        /**
         * This rest method is used to fetch new metadata for a service using the
         * data that was just pasted in as inline Xml.
         */
        [RestOperation(Type = RestOperationKind.Function)]
        public ServiceProvider UpdateServiceProviderFromXml(string entityId, string xml)
        {
            var sp = this.FindServiceProviderByEntityId(entityId);

            if (sp == null)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010018", "Service Provider not found.", new Dictionary<string, dynamic>
                {
                    {"ServiceProvider", entityId}
                });
            }

            this.InternalUpdateServiceProviderFromXml(sp, xml);

            sp.MetadataSource = "INLINE";
            // Switching to inline metadata clears any URL recorded by an earlier URL-based update.
            sp.MetadataUrl = null;
            sp.MetadataXml = xml;
            sp.Commit();

            return sp;
        }

        /**
         * This rest method is used to fetch new metadata for a service using an uploaded file.
         */
        [RestOperation(Type = RestOperationKind.Function)]
        public ServiceProvider UpdateServiceProviderFromFile(string entityId, MultipartDecoder stream)
        {
            // The whole upload is read and decoded as UTF-8 before the service provider is looked
            // up.
            string xml;
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                xml = Encoding.UTF8.GetString(memory.ToArray());
            }

            var sp = this.FindServiceProviderByEntityId(entityId);

            if (sp == null)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010007", "Service Provider not found.", new Dictionary<string, dynamic>()
                {
                    {"id", entityId}
                });
            }

            this.InternalUpdateServiceProviderFromXml(sp, xml);

            sp.MetadataSource = "FILE";
            sp.MetadataUrl = null;
            sp.MetadataXml = xml;
            sp.Commit();

            return sp;
        }

        /**
         * This rest method is used to download and import metadata from a URL.
         */
        [RestOperation(Type = RestOperationKind.Function)]
        public ServiceProvider ImportServiceProviderFromUrl(string name, string url)
        {
            // The same absolute http/https validation as in UpdateServiceProviderFromUrl, with its
            // own error codes.
            Uri uri = null;
            try
            {
                uri = new Uri(url);
            }
            catch { }

            if ((uri == null) || !uri.IsAbsoluteUri || (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010015", "The specified metadata file URL must be a fully qualified http or https address.");
            }

            byte[] data;
            try
            {
                using (var client = new WebClient())
                {
                    data = client.DownloadData(uri);
                }
            }
            catch (Exception ex)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010001", "Failed to retrieve metadata file from provided URL.", new Dictionary<string, dynamic>
                {
                    {"ex", ex.Message}
                });
            }

            // A new, unsaved service provider is filled from the metadata first, because its
            // entity ID is only known after parsing.
            var sp = new ServiceProvider();
            var xml = Encoding.UTF8.GetString(data);
            
            this.InternalUpdateServiceProviderFromXml(sp, xml);

            // The duplicate check runs after parsing, against the entity ID the metadata supplied.
            if (this.FindServiceProviderByEntityId(sp.EntityId) != null)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010024", "Service Provider already exists.", new Dictionary<string, dynamic>
                {
                    {"entityId", sp.EntityId}
                });
            }

            sp.Name = name;
            sp.MetadataSource = "URL";
            sp.MetadataUrl = uri.ToString();
            sp.MetadataXml = xml;

            // The service provider joins this provider's embedded set before Commit is called on
            // it.
            this.ServiceProviders.Add(sp);
            sp.Commit();

            return sp;
        }

        /**
         * This rest method is used to download and import metadata from inline Xml.
         */
        [RestOperation(Type = RestOperationKind.Function)]
        public ServiceProvider ImportServiceProviderFromXml(string name, string xml)
        {
            // The name is set before parsing, unlike the URL and file imports, which set it after
            // the duplicate check.
            var sp = new ServiceProvider()
            {
                Name = name
            };

            this.InternalUpdateServiceProviderFromXml(sp, xml);

            if (this.FindServiceProviderByEntityId(sp.EntityId) != null)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010010", "Service Provider already exists.", new Dictionary<string, dynamic>()
                {
                    {"id", sp.EntityId}
                });
            }

            sp.MetadataSource = "INLINE";
            sp.MetadataUrl = null;
            sp.MetadataXml = xml;

            // Added to the embedded set; this method does not call Commit on the new service
            // provider itself.
            this.ServiceProviders.Add(sp);

            return sp;
        }

        /**
         * This rest method is used to download and import metadata from a file input.
         */
        [RestOperation(Type = RestOperationKind.Function)]
        public ServiceProvider ImportServiceProviderFromFile(string name, MultipartDecoder stream)
        {
            string xml;
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                xml = Encoding.UTF8.GetString(memory.ToArray());
            }

            // Starts without an EntityId, so metadata whose root is an EntitiesDescriptor is
            // rejected by the parser.
            var sp = new ServiceProvider();

            this.InternalUpdateServiceProviderFromXml(sp, xml);

            if (this.FindServiceProviderByEntityId(sp.EntityId) != null)
            {
                throw new RestException(HttpStatusCode.BadRequest, "00010005", "Service Provider already exists.", new Dictionary<string, dynamic>
                {
                    {"EntityID", sp.EntityId}
                });
            }

            sp.Name = name;
            sp.MetadataSource = "FILE";
            sp.MetadataUrl = null;
            sp.MetadataXml = xml;

            this.ServiceProviders.Add(sp);

            return sp;
        }

        /// <summary>
        /// Returns this provider's metadata XML as a raw download named "metadata.xml" with type
        /// "application/xml", after checking the caller's session for "read" access.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function, Format = RestOutputFormat.Raw)]
        public MetadataService.MetadataStreamProvider ExportMetadata(RestRequestContext request)
        {
            var environment = request.Session as EnvironmentContext;
            if (!this.Authorized(environment, "read"))
            {
                throw new RestAccessDeniedException();
            }
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(MetadataService.GetMetadata(EnvironmentContext.Current, this, environment.Request.Url?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + this.RelativeBaseUrl)));

            return new MetadataService.MetadataStreamProvider(stream, "application/xml", "metadata.xml");
        }
    }
}

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
