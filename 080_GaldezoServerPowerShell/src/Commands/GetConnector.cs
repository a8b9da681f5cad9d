/*
 * Returns connectors from context.Root.Connectors, chosen by GUID, typed entity reference,
 * connector type, search text or name pattern, or all of them. ProcessRecord gathers IDs into a
 * set shared with Postprocess, which afterwards picks a single Get, a filtered full listing, or a
 * filtered List query. IDs take precedence over every other filter.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoConnector", DefaultParameterSetName = "None")]
	[OutputType("ScheduledTask")]
	public class GetConnector : BaseCmdlet
	{
		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "ID", ValueFromPipeline = true)]
		[ValidateNotNullOrEmpty]
		public Guid[] ID { get; set; }

		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true)]
		[ValidateNotNullOrEmpty]
		public EntityRef[] EntityRef { get; set; }
		
		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Type")]
		[ValidateNotNullOrEmpty]
		public string[] Type { get; set; } = new string[0];

		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Search")]
		[ValidateNotNullOrEmpty]
		public string Search { get; set; }
		
		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Name")]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		/// <summary>
		/// Accumulates IDs over every ProcessRecord call; duplicates collapse, so repeated input
		/// costs one lookup.
		/// </summary>
		private readonly HashSet<Guid> objectIDs = new HashSet<Guid>();
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ID != null)
			{
				foreach (var item in ID)
					objectIDs.Add(item);
			}
			if (EntityRef != null)
			{
				foreach (var item in EntityRef)
				{
					// Only Connector references are kept; others are dropped silently.
					if (item.Type == EntityType.Connector)
						objectIDs.Add(item.ID);
				}
			}
		}
		
		protected override void Postprocess(GaldezoContext context)
		{
			var output = new List<object>(objectIDs.Count);
			// For example, three distinct piped IDs give Count 3, so all connectors are listed
			// once and filtered locally instead of three Get calls.
			switch (objectIDs.Count)
			{
				case 1:
					output.Add(context.Root.Connectors.Get(objectIDs.First()));
					break;
				default:
					if (objectIDs.Count > 1)
					{
						foreach (var item in context.Root.Connectors.List())
						{
							if (objectIDs.Contains(item.ID))
								output.Add(item);
						}
					}
					else
					{
						// Type defaults to an empty array, so this check works when the parameter
						// is unbound; the break leaves the whole switch, skipping Search and Name.
						if (Type.Length > 0)
						{
							var types = new HashSet<string>(Type);
							foreach (var item in context.Root.Connectors.List())
							{
								if (types.Contains(item.Type))
									output.Add(item);
							}
							break;
						}
						// Name is lowercased, passed through WildcardToRegex and wrapped in .* so
						// it may match anywhere inside a connector name.
						if (Search != null)
							output.AddRange(context.Root.Connectors.List(new Dictionary<string, object> { ["search"] = Search }));
						else if (Name != null)
							output.AddRange(context.Root.Connectors.List(new Dictionary<string, object> { ["name"] = $".*{WildcardToRegex(Name.ToLower())}.*" }));
						else
							output.AddRange(context.Root.Connectors.List());
					}
					break;
			}
			this.WriteObject(output, true);
		}
	}
}
