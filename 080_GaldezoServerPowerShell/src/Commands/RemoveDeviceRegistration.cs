/*
 * Deletes each given device registration from the root DeviceRegistrations collection by ID. Every
 * item is confirmed on its own under its name, and an item that is declined or run under -WhatIf
 * is left in place.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoDeviceRegistration", SupportsShouldProcess = true)]
	public class RemoveDeviceRegistration : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public DeviceRegistration[] DeviceRegistration { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in DeviceRegistration)
			{
				if (ShouldProcess(item.Name))
					context.Root.DeviceRegistrations.Delete(item.ID);
			}
		}
	}
}
