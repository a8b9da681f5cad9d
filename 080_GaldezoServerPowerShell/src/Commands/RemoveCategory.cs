/*
 * Deletes each given category from the server by ID, asking for confirmation per item under its
 * name. With -WhatIf or a declined prompt, that category is skipped and the loop goes on.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoCategory", SupportsShouldProcess = true)]
	public class RemoveCategory : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Category[] Category { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in Category)
			{
				if (ShouldProcess(item.Name))
					context.Root.Categories.Delete(item.ID);
			}
		}
	}
}
