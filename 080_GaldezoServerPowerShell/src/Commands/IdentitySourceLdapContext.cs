/*
 * Builds an LDAP context object for an identity source from cmdlet parameters and writes it to the
 * pipeline without calling the server. Each parameter property reads and writes straight through
 * to one backing object, so PowerShell's parameter binding fills that object before ProcessRecord
 * runs.
 */
using System.Management.Automation;
using GaldezoLdapContext = Galdezo.API.Server.V3.IdentitySourceLdapContext;
using GaldezoLdapContextSearchScope = Galdezo.API.Server.V3.IdentitySourceLdapContextSearchScope;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a new identity-source LDAP context.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoIdentitySourceLdapContext", SupportsShouldProcess = true)]
	[OutputType(new[] { "IdentitySourceLdapContext" })]
	public class IdentitySourceLdapContext : BaseCmdlet
	{
		// One instance per cmdlet object; every bound parameter is stored here, and this same
		// instance is what ProcessRecord writes out.
		private readonly GaldezoLdapContext _identitySourceObject = new GaldezoLdapContext();

		[Parameter(Position = 0, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string OU { get => _identitySourceObject.OU; set => _identitySourceObject.OU = value; }

		[Parameter(Position = 1, Mandatory = false)]
		[ValidateNotNull]
		public GaldezoLdapContextSearchScope Scope { get => _identitySourceObject.Scope; set => _identitySourceObject.Scope = value; }

		[Parameter]
		[ValidateNotNullOrEmpty]
		public bool Users { get => _identitySourceObject.Users; set => _identitySourceObject.Users = value; }

		[Parameter]
		public bool Groups { get => _identitySourceObject.Groups; set => _identitySourceObject.Groups = value; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// OU names the target in the -WhatIf and -Confirm messages; when ShouldProcess returns
			// false, nothing is written.
			if (ShouldProcess(_identitySourceObject.OU))
			{
				WriteObject(_identitySourceObject);
			}
		}
	}
}
