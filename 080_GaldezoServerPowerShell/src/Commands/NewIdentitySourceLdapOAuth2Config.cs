/*
 * Builds an LDAP OAuth2 configuration object for an identity source from cmdlet parameters and
 * writes it out without contacting the server. Each property forwards to one backing object, so
 * binding fills it before ProcessRecord emits that same instance. The Uri and enum types make
 * PowerShell convert and check the supplied text during binding.
 */
using System;
using System.Management.Automation;
using GaldezoLdapOAuthConfig = Galdezo.API.Server.V3.IdentitySourceLdapOAuth2Config;
using GaldezoLdapRedirectUriMethodType = Galdezo.API.Server.V3.IdentitySourceLdapRedirectUriMethod;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a new identity-source LDAP OAuth2 configuration object.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoIdentitySourceLdapOAuth2Config", SupportsShouldProcess = true)]
	[OutputType(new[] { "IdentitySourceLdapOAuth2Config" })]
	public class NewIdentitySourceLdapOAuth2Config : BaseCmdlet
	{
		// Single backing instance; every accessor reads and writes it, and ProcessRecord outputs
		// it unchanged.
		private readonly GaldezoLdapOAuthConfig _oAuthConfigObject = new GaldezoLdapOAuthConfig();

		[Parameter(Position = 0, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string ClientID { get => _oAuthConfigObject.ClientID; set => _oAuthConfigObject.ClientID = value; }

		[Parameter(Mandatory = true)]
		[ValidateNotNull]
		public string ClientSecret { get => _oAuthConfigObject.ClientSecret; set => _oAuthConfigObject.ClientSecret = value; }

		[Parameter(Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Uri TokenURI { get => _oAuthConfigObject.TokenURI; set => _oAuthConfigObject.TokenURI = value; }

		[Parameter(Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Uri AuthorizationURI { get => _oAuthConfigObject.AuthorizationURI; set => _oAuthConfigObject.AuthorizationURI = value; }

		// Typed as the redirect-URI method enum, so binding accepts only values that convert to
		// that enum.
		[Parameter]
		[ValidateNotNullOrEmpty]
		public GaldezoLdapRedirectUriMethodType RedirectURIMethod { get => _oAuthConfigObject.RedirectURIMethod; set => _oAuthConfigObject.RedirectURIMethod = value; }

		[Parameter]
		[ValidateNotNullOrEmpty]
		public Uri RedirectURI { get => _oAuthConfigObject.RedirectURI; set => _oAuthConfigObject.RedirectURI = value; }

		[Parameter]
		[ValidateNotNullOrEmpty]
		public Uri LogoutURI { get => _oAuthConfigObject.LogoutURI; set => _oAuthConfigObject.LogoutURI = value; }

		[Parameter]
		public string Resource { get => _oAuthConfigObject.Resource; set => _oAuthConfigObject.Resource = value; }

		// Scope, UseAuthorizationHeader and ClaimAttribute carry no Parameter attribute, so they
		// cannot be bound from the command line; they only forward to the backing object.
		public string Scope { get => _oAuthConfigObject.Scope; set => _oAuthConfigObject.Scope = value; }

		public bool UseAuthorizationHeader { get => _oAuthConfigObject.UseAuthorizationHeader; set => _oAuthConfigObject.UseAuthorizationHeader = value; }

		public string ClaimAttribute { get => _oAuthConfigObject.ClaimAttribute; set => _oAuthConfigObject.ClaimAttribute = value; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// ClientID is the target for -WhatIf and -Confirm; when ShouldProcess returns false,
			// no configuration is written.
			if (ShouldProcess(_oAuthConfigObject.ClientID))
			{
				WriteObject(_oAuthConfigObject);
			}
		}
	}
}
