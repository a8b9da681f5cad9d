/*
 * Builds an LDAP server object for an identity source from cmdlet parameters and writes it to the
 * pipeline without calling the server. Each parameter reads and writes straight through to one
 * backing object, so the emitted object holds exactly what was bound on top of its type's starting
 * values.
 */
using System.Management.Automation;
using GaldezoLdapServer = Galdezo.API.Server.V3.IdentitySourceLdapServer;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a new identity-source LDAP server object.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoIdentitySourceLdapServer", SupportsShouldProcess = true)]
	[OutputType(new[] { "IdentitySourceLdapServer" })]
	public class NewIdentitySourceLdapServer : BaseCmdlet
	{
		// Shared by all accessors; ProcessRecord writes this same instance, so output reflects
		// every bound parameter.
		private readonly GaldezoLdapServer _serverObject = new GaldezoLdapServer();

		[Parameter(Position = 0, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name { get => _serverObject.Name; set => _serverObject.Name = value; }

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNull]
		public string Address { get => _serverObject.Address; set => _serverObject.Address = value; }

		// Secure is a bool parameter, so it needs an explicit value such as -Secure $true rather
		// than a bare flag.
		[Parameter]
		[ValidateNotNullOrEmpty]
		public bool Secure { get => _serverObject.Secure; set => _serverObject.Secure = value; }

		// Port is unsigned 16-bit, so binding rejects values outside 0 to 65535.
		[Parameter]
		public ushort Port { get => _serverObject.Port; set => _serverObject.Port = value; }

		[Parameter]
		public int Priority { get => _serverObject.Priority; set => _serverObject.Priority = value; }

		[Parameter]
		public int PageSize { get => _serverObject.PageSize; set => _serverObject.PageSize = value; }

		[Parameter]
		public int ConnectionTimeout { get => _serverObject.ConnectionTimeout; set => _serverObject.ConnectionTimeout = value; }

		[Parameter]
		public int SearchTimeout { get => _serverObject.SearchTimeout; set => _serverObject.SearchTimeout = value; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// Name is the target for -WhatIf and -Confirm; declining leaves nothing on the
			// pipeline.
			if (ShouldProcess(_serverObject.Name))
			{
				WriteObject(_serverObject);
			}
		}
	}
}
