/*
 * Deletes each given event collector from the root EventCollectors collection by its ID,
 * confirming every item separately under its name so that declining one leaves the others to
 * proceed.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoEventCollector", SupportsShouldProcess = true)]
	public class RemoveEventCollector : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public EventCollector[] EventCollector { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in EventCollector)
			{
				if (ShouldProcess(item.Name))
					context.Root.EventCollectors.Delete(item.ID);
			}
		}
	}
}
