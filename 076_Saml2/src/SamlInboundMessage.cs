/*
 * Reads an inbound SAML message from an HTTP request, choosing the POST or Redirect binding by
 * HTTP method and classifying the XML as an authentication request, a logout response or a logout
 * request. Construction only receives and classifies the message. Signature checking happens later
 * through Verify, which uses the binding recorded at construction.
 */
using System.Xml;
using ComponentSpace.SAML2.Protocols;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Bindings;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentityProvider.Saml2;
using System.Net;

internal class SamlInboundMessage
{
	private readonly XmlElement message;

	private readonly string relayState;

	private readonly string queryString;

	private readonly string signature;

	public XmlElement Message => message;

	public string RelayState => relayState;

	public bool IsSigned => isSigned;

	public string QueryString => queryString;

	public string Signature => signature;

	public SAMLIdentifiers.MessageType MessageKind { get; set; }

	public SAMLIdentifiers.Binding BindingKind { get; set; }

	private readonly bool isSigned = true;

	public SamlInboundMessage( HttpListenerRequestWrapper httpRequest )
	{
		// Method names are compared case-sensitively, and anything other than exactly POST or GET
		// is rejected.
		if ( httpRequest.HttpMethod.Equals( "POST" ) )
		{
			BindingKind = SAMLIdentifiers.Binding.HTTPPost;
		}
		else if ( httpRequest.HttpMethod.Equals( "GET" ) )
		{
			BindingKind = SAMLIdentifiers.Binding.HTTPRedirect;
		}
		else
		{
			throw new RestException( HttpStatusCode.BadRequest, "Bad Request", "The IDP does not support this request type." );
		}

		if ( BindingKind == SAMLIdentifiers.Binding.HTTPPost )
		{
			// QueryString and Signature stay null for POST, since only the Redirect binding fills
			// them. The initial true of isSigned is overwritten in both branches.
			HTTPPostBinding.ReceiveMessage( httpRequest, out message, out relayState, out isSigned );
		}
		else if ( BindingKind == SAMLIdentifiers.Binding.HTTPRedirect )
		{
			HTTPRedirectBinding.ReceiveMessage( httpRequest, out message, out relayState, out queryString, out signature, out isSigned );
		}

		// Kinds are tested in this order and the first match wins; any other message is rejected.
		if ( AuthnRequest.IsValid( message ) )
		{
			MessageKind = SAMLIdentifiers.MessageType.AuthnRequest;
		}
		else if ( LogoutResponse.IsValid( message ) )
		{
			MessageKind = SAMLIdentifiers.MessageType.LogoutResponse;
		}
		else if ( LogoutRequest.IsValid( message ) )
		{
			MessageKind = SAMLIdentifiers.MessageType.LogoutRequest;
		}
		else
		{
			throw new RestException( HttpStatusCode.BadRequest, "Bad Request", "The IDP does not support this.." );
		}
	}

	public bool Verify( HttpListenerRequestWrapper httpRequest, bool requireSignature, Certificate cert )
	{
		// POST messages carry their signature inside the XML, while Redirect signatures are
		// checked over the raw query string and the separate signature value saved at
		// construction.
		if ( BindingKind == SAMLIdentifiers.Binding.HTTPPost )
		{
			return SamlBindingHelper.VerifyMessageSignature( message, requireSignature, cert );
		}

		return SamlBindingHelper.VerifyRedirectSignature( httpRequest, requireSignature, queryString, signature, cert );
	}
}
