/*
 * Removes the license from each given zone by calling RemoveLicense on the zone's API data object,
 * after a ShouldProcess check on its name. The zone itself stays in place.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove,"GaldezoZoneLicense",SupportsShouldProcess = true)]
	[OutputType("Task")]
	public class RemoveZoneLicense : BaseCmdlet
	{
		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Zone[] Zone { get; set; }

		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var zone in this.Zone)
			{
				if (ShouldProcess(zone.Name))
				{
					zone.GetData().RemoveLicense();
				}
			}
		}
	}
}
