/*
 * Deletes each given condition set through the root ConditionSets collection by its ID, with a
 * separate confirmation per item under its name, so skipping one does not stop the rest.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoConditionSet", SupportsShouldProcess = true)]
	public class RemoveConditionSet : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public ConditionSet[] ConditionSet { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in ConditionSet)
			{
				if (ShouldProcess(item.Name))
					context.Root.ConditionSets.Delete(item.ID);
			}
		}
	}
}
