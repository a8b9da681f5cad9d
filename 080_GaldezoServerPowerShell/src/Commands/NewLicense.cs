/*
 * Collects license fields into one License object through parameter properties, then creates it on
 * the server under ShouldProcess and writes the result. Name, Type, Count and Cost are mandatory;
 * Unit, Description and LicenseKey keep the object's defaults when omitted.
 */
using System.Management.Automation;

using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet("New", "GaldezoLicense", SupportsShouldProcess = true)]
	[OutputType(new []{"License"})]
	public class NewLicense : BaseCmdlet
	{
		private readonly License license = new License();

		[Parameter(Position = 0, Mandatory = true)][ValidateNotNullOrEmpty]
		public string Name
		{
			get => license.Name;
			set => license.Name = value;
		}

		[Parameter(Mandatory = true)]
		public LicenseType Type
		{
			get => license.Type;
			set => license.Type = value;
		}

		[Parameter]
		public LicenseUnit Unit
		{
			get => license.Unit;
			set => license.Unit = value;
		}

		// Mandatory but without range validation, so zero or negative counts reach Create
		// unchanged.
		[Parameter(Mandatory = true)]
		public int Count
		{
			get => license.Count;
			set => license.Count = value;
		}

		[Parameter(Mandatory = true)][ValidateNotNullOrEmpty]
		public string Cost
		{
			get => license.Cost;
			set => license.Cost = value;
		}

		[Parameter]
		public string Description
		{
			get => license.Description;
			set => license.Description = value;
		}

		[Parameter]
		public string LicenseKey
		{
			get => license.LicenseKey;
			set => license.LicenseKey = value;
		}

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(license.Name))
				WriteObject(context.Root.Licenses.Create(license));
		}
	}
}
