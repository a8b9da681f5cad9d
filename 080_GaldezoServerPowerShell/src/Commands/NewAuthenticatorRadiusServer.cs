/*
 * Assembles an authenticator RADIUS server object from cmdlet parameters and writes it to the
 * pipeline, making no call on the context. Every parameter is a thin accessor over one backing
 * object that binding fills before ProcessRecord runs. Options that are not supplied keep whatever
 * values that object's type starts with.
 */
using System.Management.Automation;
using GaldezoRadiusServer = Galdezo.API.Server.V3.AuthenticatorRadiusServer;
using GaldezoRadiusServerEncryptionType = Galdezo.API.Server.V3.RadiusEncryptionType;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a new authenticator RADIUS server object.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoAuthenticatorRadiusServer", SupportsShouldProcess = true)]
	[OutputType(new[] { "AuthenticatorRadiusServer" })]
	public class NewAuthenticatorRadiusServer : BaseCmdlet
	{
		// Shared by every parameter accessor and emitted as-is by ProcessRecord, so anything set
		// through a parameter ends up in the output.
		private readonly GaldezoRadiusServer _serverObject = new GaldezoRadiusServer();

		[Parameter(Position = 0, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name { get => _serverObject.Name; set => _serverObject.Name = value; }

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNull]
		public string Address { get => _serverObject.Address; set => _serverObject.Address = value; }

		[Parameter(Position = 2, Mandatory = true)]
		[ValidateNotNull]
		public string SharedSecret { get => _serverObject.SharedSecret; set => _serverObject.SharedSecret = value; }

		[Parameter(Position = 3, Mandatory = true)]
		[ValidateNotNull]
		public GaldezoRadiusServerEncryptionType Encryption { get => _serverObject.Encryption; set => _serverObject.Encryption = value; }

		// Port is an unsigned 16-bit value, so binding rejects anything outside 0 to 65535 before
		// it reaches the backing object.
		[Parameter]
		public ushort Port { get => _serverObject.Port; set => _serverObject.Port = value; }

		[Parameter]
		public int Priority { get => _serverObject.Priority; set => _serverObject.Priority = value; }

		[Parameter]
		public int Retry { get => _serverObject.Retry; set => _serverObject.Retry = value; }

		[Parameter]
		public int Timeout { get => _serverObject.Timeout; set => _serverObject.Timeout = value; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// Name is the target shown for -WhatIf and -Confirm; if the user declines or uses
			// -WhatIf, no server object is written.
			if (ShouldProcess(Name))
			{
				WriteObject(_serverObject);
			}
		}
	}
}
