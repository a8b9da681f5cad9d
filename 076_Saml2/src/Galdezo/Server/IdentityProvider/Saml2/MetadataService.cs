/*
 * Builds SAML 2.0 identity provider metadata and writes it to an HTTP response. HandleRequest
 * first checks that the provider publishes metadata. It then forms a base URI from the request's
 * scheme and server plus the provider's relative URL, and passes it to GetMetadata. GetMetadata
 * assembles an EntityDescriptor holding organization details and one IDPSSODescriptor, adds a
 * signing key when one is configured, and serializes the result to XML. MetadataStreamProvider
 * separately exposes a MemoryStream as a REST download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using ComponentSpace.SAML2.Metadata;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentityProvider.Abstract;
using Galdezo.WebServer;

namespace Galdezo.Server.IdentityProvider.Saml2 {
    public static class MetadataService {

        /// <summary>
        /// Serves a supplied MemoryStream as a downloadable REST resource with compression allowed
        /// and caching prevented. Its ID and its Set, Patch and Delete members throw
        /// NotImplementedException.
        /// </summary>
        [RestResource]
        public class MetadataStreamProvider : IRestEntity, IRestStreamProvider {

            /// <summary>
            /// Captured in UTC when the instance is constructed, and reported as LastModified for
            /// its whole lifetime.
            /// </summary>
            private readonly DateTime modified = DateTime.UtcNow;
            private readonly string contentType;
            private readonly MemoryStream stream;

            string IRestStreamProvider.ContentType => contentType;

            public string FileName { get; }

            DateTime IRestStreamProvider.LastModified => modified;

            /// <summary>
            /// Reports the stream's total length, whatever its current position.
            /// </summary>
            long IRestStreamProvider.Length => stream.Length;

            bool IRestStreamProvider.AllowCompression => true;

            bool IRestStreamProvider.PreventCaching => true;

            string IRestEntity.ID => throw new NotImplementedException();

            public MetadataStreamProvider(MemoryStream stream, string filename, string contentType) {
                this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
                FileName = filename ?? throw new ArgumentNullException(nameof(filename));
                this.contentType = contentType ?? throw new ArgumentNullException(nameof(contentType));
            }

            /// <summary>
            /// Returns the same stream instance on every call without resetting its position.
            /// </summary>
            Stream IRestStreamProvider.GetStream(RestRequestContext request) => stream;

            /// <summary>
            /// Returning false marks the content as an attachment to download rather than to
            /// display inline.
            /// </summary>
            bool IRestStreamProvider.IsInline(RestRequestContext request) => false;

            IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request) {
                yield break;
            }

            void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity) => throw new NotImplementedException();

            IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input) => throw new NotImplementedException();

            void IRestEntity.Delete(RestRequestContext request) => throw new NotImplementedException();
        }

        /// <summary>
        /// Wraps the certificate's KeyInfo XML in a KeyDescriptor tagged with the given use value.
        /// </summary>
        private static KeyDescriptor GetKeyDescriptorFromCertificate(X509Certificate2 cert, string use) {
            return new KeyDescriptor {
                KeyInfo = GetKeyInfoFromCertificate(cert).GetXml(),
                Use = use
            };
        }

        /// <summary>
        /// Builds a KeyInfo with a single X509Data clause that carries the certificate.
        /// </summary>
        private static KeyInfo GetKeyInfoFromCertificate(X509Certificate2 cert) {
            var x509 = new KeyInfoX509Data();
            {
                x509.AddCertificate(cert);
                var info = new KeyInfo();
                info.AddClause(x509);
                return info;
            }
        }

        /// <summary>
        /// baseUri serves as the entity ID and as the prefix of every endpoint. The zone's
        /// VirtualHost fills both the organization name and the URL, and each language attribute is
        /// left empty.
        /// </summary>
        public static string GetMetadata(EnvironmentContext context, Provider idp, string baseUri) {
            var entity = new EntityDescriptor {
                EntityID = new EntityIDType(baseUri),
                Organization = new Organization {
                    OrganizationNames = {
                        new OrganizationName(context.Zone.VirtualHost, "") {}
                    },
                    OrganizationDisplayNames = {
                        new OrganizationDisplayName(context.Zone.Name, "") {}
                    },
                    OrganizationURLs = {
                        new OrganizationURL(context.Zone.VirtualHost, "") {}
                    },
                },
            };

            var idpSso = new IDPSSODescriptor {
                ProtocolSupportEnumeration = Constants.Namespaces.Protocol,
                WantAuthnRequestsSigned = idp.settings.ssoRequireSigning,
                NameIDFormats = {
                    Constants.NameIdentifierFormats.Persistent,
                    Constants.NameIdentifierFormats.Emailaddress,
                    Constants.NameIdentifierFormats.Unspecified,
                }
            };

            // Each enabled binding adds its own endpoint, and POST and Redirect share one
            // location. For example, a baseUri ending in "/idp" gives ".../idp/sso" for both. If
            // neither flag is set, no SSO service is listed.
            if (idp.settings.ssoHttpPost) {
                idpSso.SingleSignOnServices.Add(new EndpointType(Constants.BindingURIs.HTTPPost, baseUri + "/sso", null));
            }

            if (idp.settings.ssoHttpRedirect) {
                idpSso.SingleSignOnServices.Add(new EndpointType(Constants.BindingURIs.HTTPRedirect, baseUri + "/sso", null));
            }

            if (idp.settings.sloHttpPost) {
                idpSso.SingleLogoutServices.Add(new EndpointType(Constants.BindingURIs.HTTPPost, baseUri + "/slo", null));
            }

            if (idp.settings.sloHttpRedirect) {
                idpSso.SingleLogoutServices.Add(new EndpointType(Constants.BindingURIs.HTTPRedirect, baseUri + "/slo", null));
            }

            // A key descriptor is added only when a signing certificate is configured. A
            // configured certificate whose X509 object is null fails with a 500 error that reports
            // its subject and thumbprint.
            if (idp.SigningCertificate != null) {
                var x509 = idp.SigningCertificate.X509;
                if (x509 == null) {
                    throw new RestException(HttpStatusCode.InternalServerError, RestErrorCodes.SERVICE_FAILURE_ERROR, "Missing IDP X509 certificate", new Dictionary<string, object>{
                        { "Subject", idp.SigningCertificate.SubjectName },
                        { "Thumbprint", idp.SigningCertificate.Thumbprint },
                    });
                }
                idpSso.KeyDescriptors.Add(GetKeyDescriptorFromCertificate(x509, KeyDescriptor.X509DataType));
            }

            entity.IDPSSODescriptors.Add(idpSso);
            // ToXml yields an XML element, and OuterXml turns it into the returned string.
            var doc = entity.ToXml();
            return doc.OuterXml;
        }

        public static void HandleRequest(HttpContext httpContext, EnvironmentContext context, Provider idp) {

            // Providers with RequestMetadata off are rejected with a 400 error before any metadata
            // is built.
            if (!idp.RequestMetadata) {
                throw new RestException(HttpStatusCode.BadRequest, RestErrorCodes.ENTITY_MISSING_ERROR, "Identity provider does not provide metadata");
            }

            var baseUri = httpContext.Request.Url?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + idp.RelativeBaseUrl;
            var metadata = GetMetadata(context, idp, baseUri);
            httpContext.Response.ContentType = "application/samlmetadata+xml";

            // Disposing the writer flushes the metadata and also closes the response output
            // stream, so nothing can be written after this line.
            using (var stream = new StreamWriter(httpContext.Response.OutputStream)) stream.Write(metadata);
        }
    }
}
