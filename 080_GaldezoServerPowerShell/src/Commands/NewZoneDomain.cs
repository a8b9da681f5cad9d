/*
 * Creates a domain inside a zone. Each parameter reads and writes a field of one API domain
 * object, which starts enabled. After confirmation under the domain name, ProcessRecord creates
 * the domain in the zone's Domains collection and writes the result.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using ZoneDomain = Galdezo.API.Server.V3.ZoneDomain;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.New, "GaldezoZoneDomain", SupportsShouldProcess = true)]
	[OutputType("ZoneDomain")]
	public class NewZoneDomain : BaseCmdlet
	{
		/// <summary>
		/// Starts with Enabled set to true, so a domain is enabled unless -Enabled $false is
		/// passed.
		/// </summary>
		readonly ZoneDomain iDomain = new ZoneDomain() { Enabled = true };
		Types.Zone mZone;

		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNull]
		public Types.Zone Zone
		{
			get => mZone;
			set
			{
				mZone = value;
			}
		}

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get => iDomain.Name;
			set => iDomain.Name = value;
		}

		[Parameter(Position = 2, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string VirtualHost
		{
			get => iDomain.VirtualHost;
			set => iDomain.VirtualHost = value;
		}

		[Parameter()]
		public bool Enabled
		{
			get => iDomain.Enabled;
			set => iDomain.Enabled = value;
		}

		[Parameter()]
		public string Description
		{
			get => iDomain.Description;
			set => iDomain.Description = value;
		}

		[Parameter()]
		public Types.Certificate Certificate
		{
			get => Types.Certificate.fromApi(iDomain.Certificate);
			// A null certificate clears the field instead of calling GetData, and the getter
			// converts the stored API certificate back through fromApi.
			set => iDomain.Certificate = value?.GetData();
		}

		[Parameter()]
		public bool AcmeEnabled
		{
			get => iDomain.AcmeEnabled;
			set => iDomain.AcmeEnabled = value;
		}

		[Parameter()]
		public AcmeProvider AcmeProvider
		{
			get => iDomain.AcmeProvider;
			set => iDomain.AcmeProvider = value;
		}

		[Parameter()]
		public string[] AcmeContacts
		{
			get => iDomain.AcmeContacts;
			set => iDomain.AcmeContacts = value;
		}

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(iDomain.Name) == false)
				return;

			// Zone is taken from the pipeline, so each piped zone gets a domain built from the
			// same parameter values.
			WriteObject(Zone.GetData().Domains.Create(iDomain));
		}
	}
}
