using System;
using System.Collections.Generic;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Protocols;
using Galdezo.Json;

namespace Galdezo.Server.IdentityProvider.Saml2
{
	/// <summary>
	/// A service provider's sign-in request (AuthnRequest) as far as the answer needs it; kept in the session while a
	/// passive sign-in waits for the user. The service provider stays empty when the issuer is not one of the
	/// provider's service providers.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	internal class SsoRequestData
	{
		public Guid Id { get; set; } = Guid.Empty;
		public Guid ServiceProviderId { get; set; }
		public string MessageId { get; set; }
		public string ConsumerUrl { get; set; }
		public SAMLIdentifiers.Binding ConsumerBinding { get; set; }
		public string RelayState { get; set; }
		public bool IsPasive { get; set; }

		public SsoRequestData() { }

		public SsoRequestData(Provider idp, SamlInboundMessage message)
		{
			var request = new AuthnRequest(message.Message);

			this.ServiceProviderId = idp.FindServiceProviderByEntityId(request.Issuer?.NameIdentifier)?.ID ?? Guid.Empty;
			this.MessageId = request.ID;
			this.ConsumerUrl = request.AssertionConsumerServiceURL;
			this.ConsumerBinding = SAMLIdentifiers.BindingURIs.ToBinding(request.ProtocolBinding);
			if (this.ConsumerBinding == SAMLIdentifiers.Binding.Unknown)
				this.ConsumerBinding = SAMLIdentifiers.Binding.HTTPPost;
			this.RelayState = message.RelayState;
			this.IsPasive = request.IsPassive;
		}
	}

	/// <summary>
	/// A service provider's logout request (LogoutRequest) as far as the answer needs it; kept in the session while the
	/// user's full logout runs.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	internal class SloRequestData
	{
		public Guid Id { get; set; } = Guid.Empty;
		public Guid ServiceProviderId { get; set; }
		public string MessageId { get; set; }
		public string RelayState { get; set; }
		public List<string> SessionIds { get; set; } = new List<string>();

		public SloRequestData() { }

		public SloRequestData(Provider idp, SamlInboundMessage message)
		{
			var request = new LogoutRequest(message.Message);

			this.ServiceProviderId = idp.FindServiceProviderByEntityId(request.Issuer?.NameIdentifier)?.ID ?? Guid.Empty;
			this.MessageId = request.ID;
			this.RelayState = message.RelayState;
			foreach (SessionIndex index in request.SessionIndexes)
				this.SessionIds.Add(index.Value);
		}
	}
}
