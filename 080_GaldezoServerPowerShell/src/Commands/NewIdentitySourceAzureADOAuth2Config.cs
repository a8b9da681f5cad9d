/*
 * Builds an Azure AD OAuth2 configuration object for an identity source from cmdlet parameters and
 * writes it out without contacting the server. Every parameter property forwards to a single
 * backing object, so binding fills it field by field and ProcessRecord emits that same instance.
 * The Uri-typed parameters make PowerShell convert the supplied text into System.Uri during
 * binding, so text that cannot be converted is rejected before ProcessRecord runs.
 */
using System;
using System.Management.Automation;
using GaldezoADOAuthConfig = Galdezo.API.Server.V3.IdentitySourceAzureADOAuth2Config;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a new identity-source AzureAD OAuth2 configuration object.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoIdentitySourceAzureADOAuth2Config", SupportsShouldProcess = true)]
	[OutputType(new[] { "IdentitySourceAzureADOAuth2Config" })]
	public class NewIdentitySourceAzureADOAuth2Config : BaseCmdlet
	{
		// Holds every bound value; the accessors store nothing themselves, so this object is the
		// only copy of the configuration.
		private readonly GaldezoADOAuthConfig _oAuthConfigObject = new GaldezoADOAuthConfig();

		// Override is a bool parameter, not a switch, so it takes an explicit value such as
		// -Override $true.
		[Parameter(Position = 0)]
		[ValidateNotNullOrEmpty]
		public bool Override { get => _oAuthConfigObject.Override; set => _oAuthConfigObject.Override = value; }

		[Parameter(Position = 0, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string ClientID { get => _oAuthConfigObject.ClientID; set => _oAuthConfigObject.ClientID = value; }

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNull]
		public string ClientSecret { get => _oAuthConfigObject.ClientSecret; set => _oAuthConfigObject.ClientSecret = value; }

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Uri TokenURI { get => _oAuthConfigObject.TokenURI; set => _oAuthConfigObject.TokenURI = value; }

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Uri AuthorizationURI { get => _oAuthConfigObject.AuthorizationURI; set => _oAuthConfigObject.AuthorizationURI = value; }

		[Parameter]
		[ValidateNotNullOrEmpty]
		public Uri RedirectURI { get => _oAuthConfigObject.RedirectURI; set => _oAuthConfigObject.RedirectURI = value; }

		[Parameter]
		[ValidateNotNullOrEmpty]
		public Uri LogoutURI { get => _oAuthConfigObject.LogoutURI; set => _oAuthConfigObject.LogoutURI = value; }

		[Parameter]
		public string Resource { get => _oAuthConfigObject.Resource; set => _oAuthConfigObject.Resource = value; }

		[Parameter]
		public string Scope { get => _oAuthConfigObject.Scope; set => _oAuthConfigObject.Scope = value; }

		// Also a plain bool, given as -UseAuthorizationHeader $true or $false rather than as a
		// bare flag.
		[Parameter]
		public bool UseAuthorizationHeader { get => _oAuthConfigObject.UseAuthorizationHeader; set => _oAuthConfigObject.UseAuthorizationHeader = value; }

		[Parameter]
		public string ClaimAttribute { get => _oAuthConfigObject.ClaimAttribute; set => _oAuthConfigObject.ClaimAttribute = value; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// ClientID is the target shown for -WhatIf and -Confirm; if the user declines, nothing
			// reaches the pipeline.
			if (ShouldProcess(_oAuthConfigObject.ClientID))
			{
				WriteObject(_oAuthConfigObject);
			}
		}
	}
}
