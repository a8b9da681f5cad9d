/*
 * Deletes identity sources from the root collection by ID and refuses the local identity source
 * type.
 */
using System;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Galdezo.API.Server.V3;
using IdentitySourceLocal = Galdezo.Server.PowerShell.Types.IdentitySourceLocal;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoIdentitySource", SupportsShouldProcess = true)]
	public class RemoveIdentitySource : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.IdentitySource[] IdentitySource { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in IdentitySource)
			{
				// The check runs before ShouldProcess, so even -WhatIf throws here, and any
				// sources earlier in the array have already been deleted by then.
				if (item is IdentitySourceLocal)
					throw new Exception("The IdentitySourceLocal is a internal system object for Galdezo and can not be removed");

				if (ShouldProcess(item.Name))
					context.Root.IdentitySources.Delete(item.ID);
			}
		}
	}
}
