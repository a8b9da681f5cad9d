/*
 * Deletes each given event by calling Delete on its own API object rather than through a root
 * collection.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoEvent", SupportsShouldProcess = true)]
	public class RemoveEvent : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Event[] Event { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in Event)
			{
				// Events are confirmed under their ID text, since no name is used for them.
				if (ShouldProcess(item.ID.ToString()))
					item.GetData().Delete();
			}
		}
	}
}
