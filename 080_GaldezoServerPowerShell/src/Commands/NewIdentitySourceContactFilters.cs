/*
 * Builds a plain dictionary of LDAP contact-filter settings and writes it to the pipeline, without
 * a server call. Each setter writes its own key, named after its property, so only parameters that
 * were actually bound produce entries.
 */
using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a new identity-source LDAP contact filter object.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoIdentitySourceContactFilters", SupportsShouldProcess = true)]
	[OutputType(new[] { "Dictionary" })]
	public class NewIdentitySourceContactFilters : BaseCmdlet
	{
		// Keys appear only when the matching parameter is given; for example, binding just
		// -RequireMail $true yields the one-entry dictionary RequireMail = True.
		private readonly Dictionary<string, object> _contactFilterObject = new Dictionary<string, object>();

		[Parameter(Position = 0, Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public bool Enabled { get => (bool)_contactFilterObject["Enabled"]; set => _contactFilterObject["Enabled"] = value; }

		[Parameter(Position = 0, Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public bool RequireMail { get => (bool)_contactFilterObject["RequireMail"]; set => _contactFilterObject["RequireMail"] = value; }

		[Parameter(Position = 0, Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string RequireGroup { get => (string)_contactFilterObject["RequireGroup"]; set => _contactFilterObject["RequireGroup"] = value; }

		// Every element of DisableFields must be one of the listed attribute names; any other name
		// fails binding.
		[Parameter(Position = 0, Mandatory = false)]
		[ValidateSet("city",
			"company",
			"country",
			"department",
			"description",
			"fax",
			"jobTitle",
			"mail",
			"mobile",
			"postalCode",
			"street",
			"telephone")]
		[ValidateNotNullOrEmpty]
		public string[] DisableFields { get => (string[])_contactFilterObject["DisableFields"]; set => _contactFilterObject["DisableFields"] = value; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// Emits the dictionary itself as one object, and unlike the other builders here the
			// output is not gated by ShouldProcess.
			WriteObject(_contactFilterObject);
		}
	}
}
