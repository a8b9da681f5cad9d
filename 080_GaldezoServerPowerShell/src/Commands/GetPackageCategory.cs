/*
 * Writes the categories of each given package: every bound package is unwrapped with GetData, and
 * its Categories list is written item by item.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoPackageCategory")]
	[OutputType("Package")]
	public class GetPackageCategory : BaseCmdlet
	{
		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			ParameterSetName = "Package",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Package[] Package { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// Handles every package in the array, whether one is piped or several are passed at
			// once.
			foreach (Types.Package package in Package)
			{
				WriteObject(package.GetData().Categories.List(), true);
			}
		}
	}
}
