using System;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	/// Update a existing Zone object on the server.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "GaldezoZone", SupportsShouldProcess = true), OutputType("Zone")]
	public class SetZone : BaseCmdlet
	{
		/// <summary>
		/// The Enabled state of the Zone.
		/// </summary>
		[Parameter]
		public bool Enabled
		{
			get => _source.Enabled;
			set
			{
				_source.Enabled = value;
				_patch.Add(nameof(API.Server.V3.Zone.Enabled));
			}
		}

		/// <summary>
		/// The Name of the Zone.
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get => _source.Name;
			set
			{
				_source.Name = value;
				_patch.Add(nameof(API.Server.V3.Zone.Name));
			}
		}

		/// <summary>
		/// The Description of the Zone.
		/// </summary>
		[Parameter]
		public string Description
		{
			get => _source.Description;
			set
			{
				_source.Description = value;
				_patch.Add(nameof(API.Server.V3.Zone.Description));
			}
		}

		/// <summary>
		/// Is the <see cref="Zone"/> the primary <see cref="Zone"/> of the server cluster.
		/// </summary>
		[Parameter]
		public SwitchParameter Primary { get; set; }

		/// <summary>
		/// Enable the HTTP Strict Transport Security (HSTS) policy for this zone.
		/// </summary>
		[Parameter]
		public bool HstsEnabled
		{
			get => _source.HstsEnabled;
			set
			{
				_source.HstsEnabled = value;
				_patch.Add(nameof(API.Server.V3.Zone.HstsEnabled));
			}
		}

		/// <summary>
		/// The max-age of the HTTP Strict Transport Security (HSTS) policy.
		/// </summary>
		[Parameter]
		public int HstsMaxAge
		{
			get => _source.HstsMaxAge;
			set
			{
				_source.HstsMaxAge = value;
				_patch.Add(nameof(API.Server.V3.Zone.HstsMaxAge));
			}
		}

		/// <summary>
		/// Configure zone for Strict Transport preloading.
		/// </summary>
		[Parameter]
		public bool HstsPreload
		{
			get => _source.HstsPreload;
			set
			{
				_source.HstsPreload = value;
				_patch.Add(nameof(API.Server.V3.Zone.HstsPreload));
			}
		}

		/// <summary>
		/// When enabled, HSTS will also apply to the subdomains of the host.
		/// </summary>
		[Parameter]
		public bool HstsIncludeSubDomains
		{
			get => _source.HstsIncludeSubDomains;
			set
			{
				_source.HstsIncludeSubDomains = value;
				_patch.Add(nameof(API.Server.V3.Zone.HstsIncludeSubDomains));
			}
		}

		/// <summary>
		/// Should the policy only report invalid content, or if the policy rejects invalid content.
		/// </summary>
		[Parameter]
		public bool CspEnforce
		{
			get => _source.CspEnforce;
			set
			{
				_source.CspEnforce = value;
				_patch.Add(nameof(API.Server.V3.Zone.CspEnforce));
			}
		}

		/// <summary>
		/// Determines if Content Security Policy (CSP) should include the reporting headers when requests are received at the endpoint.
		/// </summary>
		[Parameter]
		public bool CspReporting
		{
			get => _source.CspReporting;
			set
			{
				_source.CspReporting = value;
				_patch.Add(nameof(API.Server.V3.Zone.CspReporting));
			}
		}

		/// <summary>
		/// Target endpoint for all CSP reports to be sent to.
		/// </summary>
		[Parameter]
		public Uri CspReportingUrl
		{
			get => _source.CspReportingUrl;
			set
			{
				_source.CspReportingUrl = value;
				_patch.Add(nameof(API.Server.V3.Zone.CspReportingUrl));
			}
		}

		/// <summary>
		/// Determines if all Content Security Policy (CSP) endpoints should only respond to secure (HTTPS) connections. This should be set to True in production.
		/// </summary>
		[Parameter]
		public bool CspForceSecure
		{
			get => _source.CspForceSecure;
			set
			{
				_source.CspForceSecure = value;
				_patch.Add(nameof(API.Server.V3.Zone.CspForceSecure));
			}
		}

		/// <summary>
		/// The list of frame sites of the Content Security Policy (CSP).
		/// </summary>
		[Parameter]
		public List<string> CspFrameSites
		{
			get => _source.CspFrameSites;
			set
			{
				_source.CspFrameSites = value;
				_patch.Add(nameof(API.Server.V3.Zone.CspFrameSites));
			}
		}

		/// <summary>
		/// Determines if Cross-Origin Authentication is enabled.
		/// </summary>
		[Parameter]
		public bool CorsAuthEnabled
		{
			get => _source.CorsAuthEnabled;
			set
			{
				_source.CorsAuthEnabled = value;
				_patch.Add(nameof(API.Server.V3.Zone.CorsAuthEnabled));
			}
		}

		/// <summary>
		/// Determines the list of sites that Cross-Origin Authentication is allowed from.
		/// </summary>
		[Parameter]
		public List<string> CorsAuthSites
		{
			get => _source.CorsAuthSites;
			set
			{
				_source.CorsAuthSites = value;
				_patch.Add(nameof(API.Server.V3.Zone.CorsAuthSites));
			}
		}

		/// <summary>
		/// The existing Zone instance to update on the server.
		/// </summary>
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Zone[] Zone { get; set; }

		private readonly HashSet<string> _patch = new HashSet<string>();
		private readonly API.Server.V3.Zone _source = new Zone();

		/// <inheritdoc />
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (Zone != null)
			{
				foreach (var zone in Zone)
				{
					if (ShouldProcess(zone.Name))
					{
						if (Primary)
						{
							zone.GetData().SetPrimary();
						}

						WriteObject(zone.GetData().Patch(_source, _patch));
					}
				}
			}
		}
	}
}
