using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Bindings;
using ComponentSpace.SAML2.Exceptions;
using ComponentSpace.SAML2.Metadata;
using ComponentSpace.SAML2.Protocols;
using static ComponentSpace.SAML2.SAMLIdentifiers;


using System.Xml;
using System.Security.Cryptography;

using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.Auth;
using System.Net.Mail;

namespace Galdezo.Server.IdentityProvider.Saml2
{
    static class SamlBindingHelper
    {
        /// <summary>
        /// Identity provider guid
        /// </summary>
        private static readonly Guid SAML_IDENTITY_PROVIDER = Guid.Parse("{71fb7ea0-faa0-46ba-9fcb-11b71f6d2a83}");

        internal static Guid FixedGuid
        {
            get
            {
                return SAML_IDENTITY_PROVIDER;
            }
        }

        /// <summary>
        /// Tries to retrieve the sign certificate from the certificate handle with the given certificate handle, returns a bad request exception if not set (Optionally, true), 
        /// or NULL if non was found.
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="isMandatory"></param>
        /// <returns></returns>
        internal static X509Certificate2 GetX509Certificate(Galdezo.Server.BLL.Certificate certificate, bool isMandatory)
        {
            if (certificate == null)
            {
                if (isMandatory)
                    throw new RestException(HttpStatusCode.InternalServerError, "NoCertificate", "Certificate is not provided but is mandatory.");

                return null;
            }

            var x509 = certificate.X509;

            if (x509 == null)
            {
                if (isMandatory)
                    throw new RestException(HttpStatusCode.InternalServerError, "Invalid certificate", "Provided certificate is not available in the certificatestore.", new Dictionary<string, object>() {
                        { "Subject Name", certificate.SubjectName },
                        { "Fingerprint", certificate.Thumbprint }
                    });
                else
                    Logger.LogManager.Write(Galdezo.Logger.LogLevel.Warning, "Provided certificate is not available in the certificatestore. The certificate (name {0} fingerprint {1}) is not mandatory therefore falling back to not specified.", certificate.SubjectName, certificate.Thumbprint);
            }

            return x509;
        }
        /// <summary>
        /// This method verifies whether or not the provided element is signed and/or must be signed.
        /// </summary>
        /// <param name="mustBeSigned"></param>
        /// <param name="requestElementIsSigned"></param>
        /// <returns></returns>
        internal static bool ResolveSigningRequirement(bool mustBeSigned, bool requestElementIsSigned)
        {
            //check if the element is supposed to be signed but isn't
            if (mustBeSigned && !requestElementIsSigned)
                throw new RestException(HttpStatusCode.BadRequest, "InvalidRequest", "Request element is not signed but must be signed.");
            else if (!mustBeSigned && requestElementIsSigned)
                Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Element is signed and is going to be validated.");

            //Return whether or not it must be signed.
            return mustBeSigned;
        }

        /// <summary>
        /// This method checks whether or not the element must be signed and, if so, verifies its signature.
        /// Returns true when the element does not need to be verified or its signature is valid.
        /// </summary>
        /// <param name="requestElement"></param>
        /// <param name="mustBeSigned"></param>
        /// <returns></returns>
        internal static bool VerifyMessageSignature(XmlElement requestElement, bool mustBeSigned, Certificate certificate)
        {
            //Check if the request element is signed, throw exception if this is not as we expected it to be.
            bool requestIsSigned = ResolveSigningRequirement(mustBeSigned, SAMLMessageSignature.IsSigned(requestElement));

            //Check if we actually need to verify the element.
            // we don't need to if the request does not need to be signed.
            if (!requestIsSigned)
                return true;

            X509Certificate2 x509 = GetX509Certificate(certificate, mustBeSigned);

            //Will throw an exception if the signature is not valid.
            if (!SAMLMessageSignature.Verify(requestElement, x509))
                throw new RestException(HttpStatusCode.BadRequest, "InvalidSignature", "The message signature is invalid.");

            return true;
        }

        /// <summary>
        /// This method self verifies a redirect request and returns bad request when it is not valid.
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <returns></returns>
        internal static bool VerifyRedirectSignature(HttpListenerRequestWrapper request, bool mustBeSigned, string urlEncodedMessage, string urlEncodedSignature, Certificate certificate)
        {
            bool requestIsSigned = ResolveSigningRequirement(mustBeSigned, !string.IsNullOrEmpty(urlEncodedSignature));

            if (!requestIsSigned)
                return true;

            //Get the certificate from the handle
            X509Certificate2 x509 = GetX509Certificate(certificate, mustBeSigned);

            try
            {
                HTTPRedirectBinding.VerifyRequestSignature(request, urlEncodedMessage, urlEncodedSignature, x509.PublicKey.Key);
            }
            catch (SAMLBindingException)
            {
                throw new RestException(HttpStatusCode.BadRequest, "InvalidSignature", "Request signing signature could not be computed.");
            }

            return true;
        }

        /// <summary>
        /// Sends the specified request over the specified binding (either post or redirect) to the defined URI, when a certificate is provided signs the message using it.
        /// </summary>
        /// <param name="httpResponse"></param>
        /// <param name="certificate"></param>
        /// <param name="requestElement"></param>
        /// <param name="binding"></param>
        /// <param name="inResponseToRequestDestinationURI"></param>
        /// <param name="relayState"></param>
        internal static void SendRequestMessage(HttpResponseWrapper httpResponse, Certificate certificate, XmlElement requestElement, Binding binding, string inResponseToRequestDestinationURI, string relayState = "")
        {
            if (string.IsNullOrEmpty(inResponseToRequestDestinationURI))
                throw new RestException(HttpStatusCode.InternalServerError, "Destination not set", "Cannot send request over binding without destination set.");
            switch (binding)
            {
                case Binding.HTTPPost:
                    {
                        if (certificate != null)
                        {
                            var x509 = certificate.X509;
                            var privateKey = certificate.PrivateKey;
                            if (x509 == null)
                                throw new RestException(HttpStatusCode.InternalServerError, "Invalid certificate", "Provided certificate is not available in the certificatestore.", new Dictionary<string, object>() {
                                    { "Subject Name", certificate.SubjectName },
                                    { "Fingerprint", certificate.Thumbprint }
                                });
                            if (privateKey == null)
                                throw new RestException(HttpStatusCode.InternalServerError, "No private key", "Provided certificate has no private key available.", new Dictionary<string, object>() {
                                    { "Subject Name", certificate.SubjectName },
                                    { "Fingerprint", certificate.Thumbprint }
                                });
                            SAMLMessageSignature.Generate(requestElement, privateKey, x509);
                            Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Request is signed with the certificate {0}.", (object)certificate.SubjectName);
                        }
                        Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Sending HTTP post request for request to {0}.", inResponseToRequestDestinationURI);
                        HTTPPostBinding.SendRequest(httpResponse, inResponseToRequestDestinationURI, requestElement, relayState);
                        break;
                    }
                case Binding.HTTPRedirect:
                    {
                        RSACryptoServiceProvider privateKey = null;
                        if (certificate != null)
                        {
                            privateKey = certificate.PrivateKey;
                            if (privateKey == null)
                                throw new RestException(HttpStatusCode.InternalServerError, "No private key", "Provided certificate has no private key available.", new Dictionary<string, object>() {
                                    { "Subject Name", certificate.SubjectName },
                                    { "Fingerprint", certificate.Thumbprint }
                                });
                            Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Request is signed with the certificate {0}.", (object)certificate.SubjectName);
                        }
                        Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Sending HTTP redirect request for request to {0}.", inResponseToRequestDestinationURI);
                        HTTPRedirectBinding.SendRequest(httpResponse, inResponseToRequestDestinationURI, requestElement, relayState, privateKey);
                        break;
                    }
                default:
                    {
                        throw new RestException(HttpStatusCode.InternalServerError, "Bad protocol selected", "Cannot send any request with anything but HTTP POST or HTTP REDIRECT.");
                    }
            }
        }
        /// <summary>
        /// Sends the specified response over the specified binding (either post or redirect) to the defined URI, when a certificate is provided signs the message using it.
        /// </summary>
        /// <param name="httpResponse"></param>
        /// <param name="certificate"></param>
        /// <param name="responseElement"></param>
        /// <param name="binding"></param>
        /// <param name="inResponseToRequestDestinationURI"></param>
        /// <param name="relayState"></param>
        internal static void SendResponseMessage(HttpResponseWrapper httpResponse, Certificate certificate, XmlElement responseElement, Binding binding, string inResponseToRequestDestinationURI, string relayState = "")
        {
            if (string.IsNullOrEmpty(inResponseToRequestDestinationURI))
                throw new RestException(HttpStatusCode.InternalServerError, "Destination not set", "Cannot send response over binding without destination set.");
            switch (binding)
            {
                case Binding.HTTPPost:
                    {

                        if (certificate != null)
                        {
                            var x509 = certificate.X509;
                            var key = certificate.PrivateKey;
                            if (x509 == null)
                                throw new RestException(HttpStatusCode.InternalServerError, "Invalid certificate", "Provided certificate is not available in the certificatestore.", new Dictionary<string, object>() {
                                    { "Subject Name", certificate.SubjectName },
                                    { "Fingerprint", certificate.Thumbprint }
                                });
                            if (key == null)
                                throw new RestException(HttpStatusCode.InternalServerError, "No private key", "Provided certificate has no private key available.", new Dictionary<string, object>() {
                                    { "Subject Name", certificate.SubjectName },
                                    { "Fingerprint", certificate.Thumbprint }
                                });
                            SAMLMessageSignature.Generate(responseElement, key, x509);
                            Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Response is signed with the certificate {0}.", (object)certificate.SubjectName);
                        }

                        Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Sending HTTP post response for response to {0}.", inResponseToRequestDestinationURI);
                        HTTPPostBinding.SendResponse(httpResponse, inResponseToRequestDestinationURI, responseElement, relayState);
                        break;
                    }
                case Binding.HTTPRedirect:
                    {
                        RSACryptoServiceProvider key = null;
                        if (certificate != null)
                        {
                            key = certificate.PrivateKey;
                            if (key == null)
                                throw new RestException(HttpStatusCode.InternalServerError, "No private key", "Provided certificate has no private key available.", new Dictionary<string, object>() {
                                    { "Subject Name", certificate.SubjectName },
                                    { "Fingerprint", certificate.Thumbprint }
                                });
                            Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Response is signed with the certificate {0}.", (object)certificate.SubjectName);

                        }
                        Logger.LogManager.Write(Galdezo.Logger.LogLevel.Info, "Sending HTTP redirect request for response to {0}.", inResponseToRequestDestinationURI);
                        HTTPRedirectBinding.SendResponse(httpResponse, inResponseToRequestDestinationURI, responseElement, relayState, key);
                        break;
                    }
                default:
                    {
                        throw new RestException(HttpStatusCode.InternalServerError, "Bad protocol selected", "Cannot send any response with anything but HTTP POST or HTTP REDIRECT.");
                    }
            }
        }
    }
}
