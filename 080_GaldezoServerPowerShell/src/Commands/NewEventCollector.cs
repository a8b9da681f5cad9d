/*
 * Creates an event collector on the server, either Microsoft Sentinel or Splunk, and writes out
 * what the server's collector collection returns. Two parameter sets named after the types decide
 * which parameters are mandatory. ProcessRecord switches on Type to build the matching API object,
 * copying the shared fields (name, description, enabled, filters, auditing filters) plus
 * type-specific ones. For Sentinel it first settles the Uri from LocationType, and for Splunk it
 * converts the certificate and takes the event tags. Creation through
 * context.Root.EventCollectors.Create happens only after ShouldProcess agrees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using GaldezoEventCollector = Galdezo.API.Server.V3.EventCollector;
using GaldezoEventCollectorSplunk = Galdezo.API.Server.V3.EventCollectorSplunk;
using GaldezoEventCollectorMicrosoftSentinel = Galdezo.API.Server.V3.EventCollectorMicrosoftSentinel;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	///     Create a event-collector.
	/// </summary>
	[Cmdlet(VerbsCommon.New, "GaldezoEventCollector", SupportsShouldProcess = true)]
	[OutputType(new[] { "EventCollector" })]
	public class NewEventCollector : BaseCmdlet
	{
		// Used both as parameter-set names and as the ValidateSet values for Type, so they have to
		// stay matched with the lower-case case labels in ProcessRecord's switch.
		private const string MICROSOFTSENTINEL = "MicrosoftSentinel";
		private const string SPLUNK = "Splunk";
		// Allowed LocationType values; ProcessRecord compares against them with == to decide
		// whether Uri is built or must be supplied.
		private const string LOCATION_AZUREPC = "Azure public cloud";
		private const string LOCATION_CUSTOM = "Custom";

		// Splunk event tags are kept as a string-to-string dictionary; the Hashtable parameter
		// converts on each get and set, and this dictionary is what the Splunk object receives.
		private Dictionary<string, string> _eventTags;

		private Dictionary<string, string> EventTagsDictionary
		{
			get => _eventTags;
			set => _eventTags = value;
		}

		/// <summary>
		///     Specifies the type of eventcollector to create.
		/// </summary>
		[Parameter(Position = 0, Mandatory = true, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Position = 0, Mandatory = true, ParameterSetName = SPLUNK)]
		[ValidateSet(MICROSOFTSENTINEL, SPLUNK)]
		[ValidateNotNullOrEmpty]
		public string Type { get; set; }

		/// <summary>
		///     Specifies a name for the eventcollector.
		/// </summary>
		[Parameter(Mandatory = true, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Mandatory = true, ParameterSetName = SPLUNK)]
		public string Name { get; set; }

		/// <summary>
		///     Specifies a optional description for the eventcollector.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Mandatory = false, ParameterSetName = SPLUNK)]
		public string Description { get; set; } = string.Empty;

		/// <summary>
		///     Specifies a optional filters for the eventcollector.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Mandatory = false, ParameterSetName = SPLUNK)]
		public string[] Filters { get; set; } = new string[0];

		/// <summary>
		///     Specifies a optional Auditing filters for the eventcollector.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Mandatory = false, ParameterSetName = SPLUNK)]
		public string[] AuditingFilters { get; set; } = new string[0];

		/// <summary>
		///     Splunk event tags.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = SPLUNK)]
		public Hashtable EventTags
		{
			get => Entity.ToHashtable(EventTagsDictionary);
			// Binding a Hashtable replaces the stored dictionary with a freshly converted one; it
			// does not merge with any earlier tags.
			set => EventTagsDictionary = Entity.ToDictionary<string>(value);
		}

		/// <summary>
		///     Specifies whether the eventcollector is enabled.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Mandatory = false, ParameterSetName = SPLUNK)]
		public bool Enabled { get; set; } = true;

		/// <summary>
		///     Specifies a uri for the eventcollector.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = MICROSOFTSENTINEL)]
		[Parameter(Mandatory = true, ParameterSetName = SPLUNK)]
		public string Uri { get; set; } = string.Empty;

		/// <summary>
		///     Specifies a location-type eventcollector.
		/// </summary>
		[Parameter(Mandatory = true, ParameterSetName = MICROSOFTSENTINEL)]
		[ValidateSet(LOCATION_AZUREPC, LOCATION_CUSTOM)]
		public string LocationType { get; set; }

		/// <summary>
		///     Splunk access token.
		/// </summary>
		[Parameter(Mandatory = true, ParameterSetName = SPLUNK)]
		public string AccessToken { get; set; } = string.Empty;

		/// <summary>
		///     Splunk client certificate.
		/// </summary>
		[Parameter(Mandatory = false, ParameterSetName = SPLUNK)]
		public Certificate ClientCertificate { get; set; }

		/// <summary>
		///     MicrosoftSentinel workspace id.
		/// </summary>
		[Parameter(Mandatory = true, ParameterSetName = MICROSOFTSENTINEL)]
		public string WorkspaceId { get; set; }

		/// <summary>
		///     MicrosoftSentinel shared key.
		/// </summary>
		[Parameter(Mandatory = true, ParameterSetName = MICROSOFTSENTINEL)]
		public string Key { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(Name))
			{
				// ValidateSet limits Type to the two set names, so one switch branch assigns this
				// before Create is called.
				GaldezoEventCollector serverObject = null;

				// Lower-casing makes the match independent of how the value was typed; for
				// example, "SPLUNK" and "Splunk" both reach the "splunk" case.
				switch (Type.ToLowerInvariant())
				{
					case "microsoftsentinel":
						{
							// A custom location has no endpoint that can be derived, so an empty
							// Uri throws here before anything is sent to the server.
							if (string.IsNullOrEmpty(Uri) && LocationType == LOCATION_CUSTOM)
							{
								throw new Exception("Missing uri parameter.");
							}

							// For the Azure public cloud, any Uri the caller passed is discarded
							// in favour of the built one.
							if (LocationType == LOCATION_AZUREPC)
							{
								// The host is derived from WorkspaceId; for example, workspace
								// "ws1" gives the host ws1.ods.opinsights.azure.com.
								Uri = $"https://{WorkspaceId}.ods.opinsights.azure.com/api/logs?api-version=2016-04-01";
							}

							// WorkspaceId is copied into the API's WorkspaceID property; event
							// tags and client certificate are not set on this type.
							serverObject = new GaldezoEventCollectorMicrosoftSentinel
							{
								Name = Name,
								Description = Description,
								Enabled = Enabled,
								Filters = Filters,
								Uri = Uri,
								Key = Key,
								WorkspaceID = WorkspaceId,
								AuditingFilters = AuditingFilters
							};
							break;
						}
					case "splunk":
						{
							// ClientCertificate is optional; when it is omitted, the
							// null-conditional operator leaves the API field null instead of
							// calling GetData. EventTags is passed as the stored dictionary.
							serverObject = new GaldezoEventCollectorSplunk
							{
								Name = Name,
								Description = Description,
								Enabled = Enabled,
								Filters = Filters,
								AccessToken = AccessToken,
								Uri = Uri,
								ClientCertificate = ClientCertificate?.GetData(),
								EventTags = EventTagsDictionary,
								AuditingFilters = AuditingFilters
							};
							break;
						}
				}

				// Writes whatever Create returns rather than the locally built serverObject.
				WriteObject(context.Root.EventCollectors.Create(serverObject));
			}
		}
	}
}
