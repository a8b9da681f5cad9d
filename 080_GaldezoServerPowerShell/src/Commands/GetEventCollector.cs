/*
 * Finds event collectors in two phases. ProcessRecord runs per pipeline record and gathers IDs
 * from ID and from EventCollector-typed EntityRef values into one set that drops duplicates.
 * Postprocess runs after the last record and picks a single query path in this order: one ID by
 * Get, several IDs by filtering a full List, Type, Search, Name, else all collectors. Every result
 * is written separately.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;
using EventCollector = Galdezo.API.Server.V3.EventCollector;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoEventCollector", DefaultParameterSetName = "None")]
	[OutputType("EventCollector")]
	public class GetEventCollector : BaseCmdlet
	{
		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			ParameterSetName = "ID",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Guid[] ID { get; set; }

		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			ParameterSetName = "Reference",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public EntityRef[] EntityRef { get; set; }

		/// <summary>
		/// The empty-array default keeps Type.Length valid in Postprocess when another parameter
		/// set is used.
		/// </summary>
		[Parameter(
			Position = 0,
			ParameterSetName = "Type",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string[] Type { get; set; } = new string[] { };

		[Parameter(
			Position = 0,
			ParameterSetName = "Search",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Search { get; set; }

		[Parameter(
			Position = 0,
			ParameterSetName = "Name",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		private readonly HashSet<Guid> lookupTable = new HashSet<Guid>();

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ID != null)
			{
				foreach (Guid _id in ID)
				{
					lookupTable.Add(_id);
				}
			}

			if (EntityRef != null)
			{
				foreach (EntityRef _entity in EntityRef)
				{
					// References to other entity types are ignored, so a batch with none of this
					// type leaves the set empty and the ID paths unused.
					if (_entity.Type == EntityType.EventCollector)
					{
						lookupTable.Add(_entity.ID);
					}
				}
			}
		}

		protected override void Postprocess(GaldezoContext context)
		{
			List<object> _eventCollectors = new List<object>(lookupTable.Count);
			switch (lookupTable.Count)
			{
				case 1:
					{
						_eventCollectors.Add(context.Root.EventCollectors.Get(lookupTable.First()));
						break;
					}

				default:
					{
						if (lookupTable.Count > 1)
						{
							// Filtering one listing locally means the output follows server order,
							// not input order.
							foreach (EventCollector _eventCollector in context.Root.EventCollectors.List())
							{
								if (lookupTable.Contains(_eventCollector.ID))
								{
									_eventCollectors.Add(_eventCollector);
								}
							}

							break;
						}

						if (Type.Length > 0)
						{
							// Matching uses the default string comparer, so it is exact and
							// case-sensitive; Type @('x') keeps only collectors whose Type is
							// exactly x.
							HashSet<string> _types = new HashSet<string>(Type);
							foreach (EventCollector _eventCollector in context.Root.EventCollectors.List())
							{
								if (_types.Contains(_eventCollector.Type))
								{
									_eventCollectors.Add(_eventCollector);
								}
							}

							break;
						}

						if (Search != null)
						{
							_eventCollectors.AddRange(context.Root.EventCollectors.List(new Dictionary<string, object>()
							{
								{ EventCollectorFilter.Search , Search }
							}));

							break;
						}

						if (Name != null)
						{
							// Lowercasing before WildcardToRegex makes the same name in any case
							// produce the same filter value.
							_eventCollectors.AddRange(context.Root.EventCollectors.List(new Dictionary<string, object>()
							{
								{ EventCollectorFilter.Name , NameFilter.Prefix + WildcardToRegex(Name.ToLower()) + "$" }
							}));

							break;
						}

						_eventCollectors.AddRange(context.Root.EventCollectors.List());
						break;
					}
			}

			WriteObject(_eventCollectors, true);
		}
	}
}
