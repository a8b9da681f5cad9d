/*
 * Takes packages out of a category's Entities collection. Package binds by property name from
 * piped objects, and each package is confirmed under its name before its API data is removed from
 * the category.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoCategoryPackage", SupportsShouldProcess = true)]
	public class RemoveCategoryPackage : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNull]
		public Category Category { get; set; }

		[Parameter(Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true)]
		[ValidateNotNull]
		public Package[] Package { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in Package)
			{
				if (ShouldProcess(item?.Name))
					Category.GetData().Entities.Remove(item.GetData());
			}
		}
	}
}
