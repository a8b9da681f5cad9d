/*
 * Creates an authenticator on the server from parameter values, and only the RADIUS kind is built.
 * Each wrapper server is converted to its API form and placed into an API authenticator with the
 * other fields. The object that Create returns is written to the pipeline.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.New, "GaldezoAuthenticator", SupportsShouldProcess = true)]
	[OutputType("Authenticator")]
	public class NewAuthenticator : BaseCmdlet
	{
		[Parameter(Position = 0, Mandatory = true, ParameterSetName = "radius")]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		/// <summary>
		/// A bool parameter that is not passed keeps its default of false, so the new authenticator
		/// is disabled unless Enabled is given.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = "radius")]
		[ValidateNotNullOrEmpty]
		public bool Enabled { get; set; }

		[Parameter(Position = 1, Mandatory = true, ParameterSetName = "radius")]
		[ValidateNotNullOrEmpty]
		public string Identifier { get; set; }

		[Parameter(Mandatory = false, ParameterSetName = "radius")]
		public string Description { get; set; }

		[Parameter(Mandatory = false, ParameterSetName = "radius")]
		[ValidateSet("radius")]
		[ValidateNotNullOrEmpty]
		public string Type { get; set; } = "radius";

		[Parameter(Mandatory = false, ParameterSetName = "radius")]
		public AuthenticatorAuthType AuthType { get; set; }

		[Parameter(Mandatory = false, ParameterSetName = "radius")]
		[ValidateNotNullOrEmpty]
		public Types.AuthenticatorRadiusServer[] Servers { get; set; } = new Types.AuthenticatorRadiusServer[0];

		protected override void ProcessRecord(GaldezoContext context)
		{
			// Returning here under -WhatIf or a declined -Confirm means nothing is sent to the
			// server.
			if (ShouldProcess(Name) == false)
				return;

			Galdezo.API.Server.V3.Authenticator authenticator = null;

			if (Type == "radius")
			{
				// The array has the same length and order as Servers, so an empty Servers gives a
				// zero-length array.
				var servers = new Galdezo.API.Server.V3.AuthenticatorRadiusServer[Servers.Length];

				// Create array for radius servers
				for (int i = 0; i < Servers.Length; i++)
					servers[i] = Servers[i].GetData();

				authenticator = new Galdezo.API.Server.V3.AuthenticatorRadius
				{
					Name = Name,
					Enabled = Enabled,
					Identifier = Identifier,
					AuthType = AuthType,
					Description = Description,
					Servers = servers
				};
			}

			WriteObject(context.Root.Authenticators.Create(authenticator));
		}
	}
}
