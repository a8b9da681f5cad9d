/*
 * Answers SAML 2 single sign-on requests at an identity provider endpoint. HandleSsoRequest either
 * parses a new AuthnRequest or takes back a paused one from the session, fixes the consumer URL
 * and binding, and then calls one of three paths. RespondWithAssertion sends a success response
 * with a subject, authentication statement and attributes; RespondWithError sends a status-only
 * response; StartPassiveSsoProcedure pauses the request and redirects to login. A paused request
 * is kept in the session under "saml2_sso_" plus the IdP ID with a fresh Guid, and resuming needs
 * that same Guid and then removes the entry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SAML = ComponentSpace.SAML2;
using Galdezo.WebServer;
using Galdezo.Rest;
using Galdezo.Logger;
using Galdezo.Server.BLL;
using Galdezo.Server.Auth;
using Galdezo.Server.IdentityProvider.Saml2;

internal static class SsoHandler
{
  #region respond with error

  /// <summary>
  /// Builds a response carrying only an issuer and a status triple, with no InResponseTo and no
  /// assertion, and sends it to the consumer URL and binding already chosen in requestData.
  /// </summary>
  private static void RespondWithError(HttpResponseWrapper webResponse, Provider idp, SsoRequestData requestData, string statusMainCode, string statusSubCode, string statusMessage, string entityId)
  {
    SAML.Protocols.SAMLResponse responseXml = new SAML.Protocols.SAMLResponse();
    responseXml.Issuer = new SAML.Assertions.Issuer(entityId);
    responseXml.Status = new SAML.Protocols.Status(statusMainCode, statusSubCode, statusMessage);
    SamlBindingHelper.SendResponseMessage(webResponse, idp.SigningCertificate, responseXml.ToXml(), requestData.ConsumerBinding, requestData.ConsumerUrl, requestData.RelayState);
  }

  #endregion

  #region respond with assertion

  /// <summary>
  /// Fills the per-IdP-and-service-provider session object and the assertion in order: subject,
  /// authentication statement, attributes, conditions. It then signs if a certificate exists,
  /// commits the session and sends. Any RestException thrown here happens before anything is
  /// written to the response.
  /// </summary>
  private static void RespondWithAssertion(HttpResponseWrapper webResponse, EnvironmentContext ctx, Session session, Provider idp, ServiceProvider serviceProvider, SsoRequestData requestData, string entityId)
  {
    // The key joins both IDs, so each service provider keeps its own NameId and session index
    // within the same browser session.
    ServiceProviderSession serviceProviderSession = session.GetDataObject<ServiceProviderSession>("SAML2_SP_" + idp.ID.ToString() + "_" + serviceProvider.ID.ToString(), true);

    SAML.Protocols.SAMLResponse responseXml = new SAML.Protocols.SAMLResponse();
    SAML.Assertions.Issuer issuer = new SAML.Assertions.Issuer(entityId);
    responseXml.Issuer = issuer;
    responseXml.InResponseTo = requestData.MessageId;
    responseXml.Status = new SAML.Protocols.Status(SAML.SAMLIdentifiers.PrimaryStatusCodes.Success, null);

    SAML.Assertions.SAMLAssertion assertion = new SAML.Assertions.SAMLAssertion();
    assertion.Issuer = issuer;

    #region subject

    // The NameId expression must yield exactly one value; zero values or several values abort with
    // a server error instead of picking one.
    if (serviceProvider.NameId == null)
      throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "No NameId Expression for Service Provider");
    string[] transformedNameId = serviceProvider.NameId.GetTransformedValues();
    if (transformedNameId == null || transformedNameId.Length == 0)
      throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "NameId Expression evaluated to empty Value");
    if (transformedNameId.Length > 1)
      throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "NameId Expression evaluated to too many Values");
    serviceProviderSession.NameId = transformedNameId[0];
    serviceProviderSession.NameIdFormat = serviceProvider.NameIdFormat;
    string nameIdFormatString = Provider.GetNameIdFormatString(serviceProvider.NameIdFormat);
    SAML.Assertions.NameID nameId = new SAML.Assertions.NameID(serviceProviderSession.NameId);
    nameId.Format = nameIdFormatString;
    nameId.NameQualifier = entityId;
    nameId.SPNameQualifier = serviceProvider.EntityId;
    SAML.Assertions.Subject subject = new SAML.Assertions.Subject(nameId);
    SAML.Assertions.SubjectConfirmation subjectConfirmation = new SAML.Assertions.SubjectConfirmation(SAML.SAMLIdentifiers.SubjectConfirmationMethods.Bearer);
    SAML.Assertions.SubjectConfirmationData subjectConfirmationData = new SAML.Assertions.SubjectConfirmationData();
    subjectConfirmationData.InResponseTo = requestData.MessageId;
    subjectConfirmationData.Recipient = requestData.ConsumerUrl;
    // The bearer confirmation accepts delivery only within five minutes, only at the chosen
    // consumer URL and only for this request's message ID.
    subjectConfirmationData.NotOnOrAfter = DateTime.UtcNow.AddMinutes(5);
    subjectConfirmation.SubjectConfirmationData = subjectConfirmationData;
    subject.SubjectConfirmations.Add(subjectConfirmation);
    assertion.Subject = subject;

    #endregion

    #region authenticationStatement

    SAML.Assertions.AuthnStatement authenticationStatement = new SAML.Assertions.AuthnStatement();
    SAML.Assertions.AuthnContext authenticationContext = new SAML.Assertions.AuthnContext();
    // Reports Password when the context has an authenticator and Unspecified otherwise.
    authenticationContext.AuthnContextClassRef = new SAML.Assertions.AuthnContextClassRef(ctx.Authenticator != null ? SAML.SAMLIdentifiers.AuthnContextClasses.Password : SAML.SAMLIdentifiers.AuthnContextClasses.Unspecified);
    authenticationStatement.AuthnContext = authenticationContext;
    // The request's message ID doubles as the session index and is stored through SetSession, so
    // later session lookups use the same value.
    authenticationStatement.SessionIndex = requestData.MessageId;
    // SessionValidFor is in seconds; zero or less leaves out SessionNotOnOrAfter and stores a null
    // expiry. For example, 3600 sets both to one hour from now.
    if (idp.SessionValidFor > 0)
      authenticationStatement.SessionNotOnOrAfter = DateTime.UtcNow.AddSeconds(idp.SessionValidFor);
    serviceProviderSession.SetSession(requestData.MessageId, idp.SessionValidFor > 0 ? new DateTime?(authenticationStatement.SessionNotOnOrAfter.ToUniversalTime()) : null);
    assertion.Statements.Add(authenticationStatement);

    #endregion

    #region attributes

    SAML.Assertions.AttributeStatement attributeStatement = new SAML.Assertions.AttributeStatement();
    if (serviceProvider.Profile != null)
    {
      foreach (ProfileAttribute profileAttribute in serviceProvider.Profile.Attributes.List())
      {
        // A null result leaves the attribute out entirely, while a non-null array always creates
        // the attribute object before filtering.
        string[] transformedAttributeValues = profileAttribute.Attribute.GetTransformedValues();
        if (transformedAttributeValues != null)
        {
          SAML.Assertions.SAMLAttribute attr = new SAML.Assertions.SAMLAttribute(profileAttribute.Name, profileAttribute.NameFormatUri, string.IsNullOrWhiteSpace(profileAttribute.FriendlyName) ? null : profileAttribute.FriendlyName);
          // Null and empty strings are dropped, so the values ["a", "", null] give one value "a".
          foreach (string attrValue in transformedAttributeValues)
            if (!string.IsNullOrEmpty(attrValue))
              attr.Values.Add(new SAML.Assertions.AttributeValue("xsd:string", attrValue));
          // An attribute left with no values is still sent unless its IgnoreEmptyValues flag is
          // set.
          if (!profileAttribute.Attribute.IgnoreEmptyValues || attr.Values.Count > 0)
            attributeStatement.Attributes.Add(attr);
        }
      }
    }
    // An attribute statement with no attributes is left out of the assertion.
    if (attributeStatement.Attributes.Count > 0)
      assertion.Statements.Add(attributeStatement);

    #endregion

    #region conditions

    assertion.Conditions = new SAML.Assertions.Conditions();
    // The window starts one minute in the past to allow for clock skew at the service provider. An
    // assertion made at 12:00 is valid from 11:59 until 12:10.
    assertion.Conditions.NotBefore = DateTime.UtcNow.AddMinutes(-1);
    assertion.Conditions.NotOnOrAfter = DateTime.UtcNow.AddMinutes(10);

    //Audiance Restriction
    SAML.Assertions.AudienceRestriction audienceRestriction = new SAML.Assertions.AudienceRestriction();
    // Only the requesting service provider's entity ID is listed as audience.
    audienceRestriction.Audiences.Add(new SAML.Assertions.Audience(serviceProvider.EntityId));
    assertion.Conditions.ConditionsList.Add(audienceRestriction);

    #endregion

    //Sign if nessesary
    if (idp.SigningCertificate != null)
    {
      System.Security.Cryptography.X509Certificates.X509Certificate2 cert = idp.SigningCertificate.X509;
      System.Security.Cryptography.RSACryptoServiceProvider pk = idp.SigningCertificate.PrivateKey;
      if (cert == null)
        throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "No Certificate provided in Certificate Container", new Dictionary<string, object>() { { "CertSubject", idp.SigningCertificate.SubjectName }, { "CertThumbprint", idp.SigningCertificate.Thumbprint } });
      if (pk == null)
        throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "No PrivateKey provided in Certificate Container", new Dictionary<string, object>() { { "CertSubject", idp.SigningCertificate.SubjectName }, { "CertThumbprint", idp.SigningCertificate.Thumbprint } });
      // Signing runs after every part of the assertion is set, and the signed XML element is added
      // instead of the object. Re-serialising the object would lose the embedded signature.
      System.Xml.XmlElement assertionXml = assertion.ToXml();
      SAML.Assertions.SAMLAssertionSignature.Generate(assertionXml, pk, cert);
      responseXml.Assertions.Add(assertionXml);
    }
    else
      responseXml.Assertions.Add(assertion);

    // Commits the NameId and session data before the response leaves, so they are stored even if
    // sending fails.
    session.Commit();

    #region build response message

    SamlBindingHelper.SendResponseMessage(webResponse, idp.SigningCertificate, responseXml.ToXml(), requestData.ConsumerBinding, requestData.ConsumerUrl, requestData.RelayState);

    #endregion
  }

  #endregion

  #region load passive sso request

  private static SsoRequestData LoadPassiveSsoRequest(Session session, Provider idp, System.Net.HttpListenerRequest webRequest, System.Net.HttpListenerResponse webResponse)
  {
    Guid requestId;
    Guid.TryParse(webRequest.QueryString.Get("requestId"), out requestId);
    SsoRequestData requestData = session.GetDataObject<SsoRequestData>("saml2_sso_" + idp.ID.ToString(), false);
    if (requestData == null)
      throw new RestException(HttpStatusCode.BadRequest, "No SSO request", "Current session has no SSO request or you try to resume a too old SSO request again?");
    session.RemoveDataObject("saml2_sso_" + idp.ID.ToString());
    session.Commit();

    LogManager.Write(LogLevel.Debug, "Resume passive SSO request requested by Client");
    return requestData;
  }

  #endregion

  #region main method

  /// <summary>
  /// Works out the entity ID, opens the session and sets the session cookie, and resolves the
  /// request and service provider. It then branches on the token type: a workspace token gets an
  /// assertion or a denial, and any other token starts the pause-and-login path.
  /// </summary>
  public static void HandleSsoRequest(HttpContext httpContext, EnvironmentContext ctx, Provider idp)
  {
    HttpListenerRequestWrapper httpRequest = new HttpListenerRequestWrapper(httpContext.Request);
    HttpResponseWrapper httpResponse = new HttpResponseWrapper(httpContext.Response);

    //Get request URI without query string
    Uri requestUrl = httpContext.Request.Url;
    string baseUrl = requestUrl != null ? requestUrl.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) : null;
    baseUrl += idp.RelativeBaseUrl;

    //Open Session
    Session session = SessionHelper.GetOrCreateSession(ctx, true);
    SessionHelper.SetCookie(session, httpContext);

    //Parse request and or resume from passive sso operation
    string requestType = httpContext.Request.QueryString.Get("request");
    SsoRequestData requestData = null;
    ServiceProvider serviceProvider = null;
    // The comparison is ordinal and case-sensitive, so only "resume_sso" exactly takes the resume
    // path.
    if (requestType != null && requestType.Equals("resume_sso"))
    {
      Guid requestId;
      Guid.TryParse(httpContext.Request.QueryString.Get("requestId"), out requestId);
      requestData = session.GetDataObject<SsoRequestData>("saml2_sso_" + idp.ID.ToString(), false);
      // The requestId from the query must equal the Id stored when the request was paused. A link
      // from an earlier pause fails once a newer pause has replaced the entry.
      if (requestData == null || requestData.Id != requestId)
        throw new RestException(HttpStatusCode.BadRequest, "No SSO request", "Current session has no SSO request or you try to resume a too old SSO request again?");
      // Removing the entry makes each resume link usable once the session is committed later.
      session.RemoveDataObject("saml2_sso_" + idp.ID.ToString());
      LogManager.Write(LogLevel.Debug, "Resume passive SSO request requested by Client");

      // The service provider is looked up again because its configuration could have been removed
      // between pause and resume.
      serviceProvider = idp.GetServiceProvider(requestData.ServiceProviderId);
      if (serviceProvider == null)
        throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "Could not resume passive SSO request, because the Service Provider entry in Identity Provider got deleted in the meantine");
    }
    else
    {
      SamlInboundMessage samlRequest = new SamlInboundMessage(httpRequest);
      // Each binding is refused unless the IdP has it switched on.
      if (samlRequest.BindingKind == SAML.SAMLIdentifiers.Binding.HTTPPost && !idp.SsoHttpPost)
        throw new RestException(HttpStatusCode.BadRequest, "Bad Request", "This server does not support HTTP Post Binding");
      if (samlRequest.BindingKind == SAML.SAMLIdentifiers.Binding.HTTPRedirect && !idp.SsoHttpRedirect)
        throw new RestException(HttpStatusCode.BadRequest, "Bad Request", "This server does not support HTTP Redirect Binding");

      if (samlRequest.MessageKind == SAML.SAMLIdentifiers.MessageType.AuthnRequest)
      {
        requestData = new SsoRequestData(idp, samlRequest);
        serviceProvider = idp.GetServiceProvider(requestData.ServiceProviderId);
        if (serviceProvider == null)
          throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "No Service Provider Configurtion for Service Provider that sent this request");
        LogManager.Write(LogLevel.Debug, "Got SSO Request from {0}", serviceProvider.EntityId);
        // Verification runs only after the service provider is found, because its signing
        // certificate is needed to check the request.
        samlRequest.Verify(httpRequest, idp.SsoRequireSigning, serviceProvider.SigningCertificate);
        // The consumer URL from the request is used only when the service provider allows it, the
        // URL is not empty, and the IdP requires signed requests or the URL matches a registered
        // endpoint. Otherwise the registered POST URL is tried first and then the Redirect URL.
        bool useRequestedConsumerUrl = serviceProvider.UseConsumerUrl && !string.IsNullOrEmpty(requestData.ConsumerUrl) && (idp.SsoRequireSigning || IsRegisteredConsumerUrl(serviceProvider, requestData.ConsumerUrl));
        if (!useRequestedConsumerUrl)
        {
          if (!string.IsNullOrEmpty(serviceProvider.SsoHttpPostUrl))
          {
            requestData.ConsumerUrl = serviceProvider.SsoHttpPostUrl;
            requestData.ConsumerBinding = SAML.SAMLIdentifiers.Binding.HTTPPost;
          }
          else if (!string.IsNullOrEmpty(serviceProvider.SsoHttpRedirectUrl))
          {
            requestData.ConsumerUrl = serviceProvider.SsoHttpRedirectUrl;
            requestData.ConsumerBinding = SAML.SAMLIdentifiers.Binding.HTTPRedirect;
          }
          else if (serviceProvider.UseConsumerUrl)
            throw new RestException(HttpStatusCode.BadRequest, "Bad Request", "Service Provider did not sent a AssertionConsumerService field with a own Endpoint in its request and is not configured with a fallback Endpoint so we cannot send any response to it");
          else
            throw new RestException(HttpStatusCode.BadRequest, "Bad Request", "Service Provider did not sent a AssertionConsumerService field with a own Endpoint in its request");
        }
      }
      else
        throw new RestException(HttpStatusCode.InternalServerError, "Server Error", "Endoint received a unkown saml request");
    }

    if (ctx.Token is AccessTokenWorkspace)
    {
      // A missing access script counts as allowed, because null compared with false is not false.
      if (serviceProvider.AccessScript?.Match(ctx) != false)
        RespondWithAssertion(httpResponse, ctx, session, idp, serviceProvider, requestData, baseUrl);
      else
      {
        LogManager.Write(LogLevel.Warning, "Access to Service Provider denied by access script");
        RespondWithError(httpResponse, idp, requestData, SAML.SAMLIdentifiers.PrimaryStatusCodes.Responder, SAML.SAMLIdentifiers.SecondaryStatusCodes.RequestDenied, "Sorry you don't have any permission for this Service Provider", baseUrl);
      }
    }
    else
    {
      LogManager.Write(LogLevel.Debug, "Only Idp Connection is enabled. Passive login is not possible.");
      StartPassiveSsoProcedure(session, idp, requestData, httpRequest, httpResponse, baseUrl);
    }
  }

  #endregion

  #region consumer url check

  /// <summary>
  /// Uses an exact ordinal comparison, and an empty configured URL never matches.
  /// </summary>
  private static bool IsRegisteredConsumerUrl(ServiceProvider serviceProvider, string consumerUrl)
  {
    return (!string.IsNullOrEmpty(serviceProvider.SsoHttpPostUrl) && string.Equals(consumerUrl, serviceProvider.SsoHttpPostUrl, StringComparison.Ordinal))
      || (!string.IsNullOrEmpty(serviceProvider.SsoHttpRedirectUrl) && string.Equals(consumerUrl, serviceProvider.SsoHttpRedirectUrl, StringComparison.Ordinal));
  }

  #endregion

  #region start passive sso

  private static void StartPassiveSsoProcedure(Session session, Provider idp, SsoRequestData requestData, HttpListenerRequestWrapper httpRequest, HttpResponseWrapper httpResponse, string baseUrl)
  {
    // A request without IsPasive gets a new Id, is stored and committed, and the browser is
    // redirected to login. A passive request cannot show a login page, so it gets a NoPassive
    // error instead.
    if (!requestData.IsPasive)
    {
      requestData.Id = Guid.NewGuid();
      session.SetDataObject("saml2_sso_" + idp.ID.ToString(), requestData);
      session.Commit();
      // The resume path back to sso-endpoint, with request=resume_sso and the new Id, is
      // URL-escaped into the requestMode parameter. This lets the login page send the browser back
      // to HandleSsoRequest.
      httpResponse.Redirect(String.Format("{0}/login?request=pause_sso&requestMode={1}", SamlBindingHelper.FixedGuid, Uri.EscapeDataString(idp.RelativeBaseUrl + "/sso-endpoint?request=resume_sso&requestId=" + requestData.Id.ToString())));
    }
    else
      RespondWithError(httpResponse, idp, requestData, SAML.SAMLIdentifiers.PrimaryStatusCodes.Responder, SAML.SAMLIdentifiers.SecondaryStatusCodes.NoPassive, "Self-Service only Mode. Only works with IsPassive flag.", baseUrl);
  }

  #endregion
}
