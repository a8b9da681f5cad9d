/*
 * Finds device registrations in two phases. ProcessRecord gathers IDs across all pipeline records,
 * from ID and from DeviceRegistration-typed EntityRef values, into a set that drops duplicates.
 * Postprocess, run after the last record, queries the server by the first rule that applies: one
 * ID, several IDs, Type, Search, Name, otherwise everything. Results are written one object at a
 * time.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;
using DeviceRegistration = Galdezo.API.Server.V3.DeviceRegistration;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoDeviceRegistration", DefaultParameterSetName = "None")]
	[OutputType("DeviceRegistration")]
	public class GetDeviceRegistration : BaseCmdlet
	{
		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			ParameterSetName = "Reference",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public EntityRef[] EntityRef { get; set; }

		[Parameter(
			Position = 0,
			ParameterSetName = "Search",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Search { get; set; }

		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			ParameterSetName = "ID",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Guid[] ID { get; set; }

		[Parameter(
			Position = 0,
			ParameterSetName = "Name",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		[Parameter(
			Position = 0,
			ParameterSetName = "Description",
			Mandatory = true)]
		public string Description { get; set; }

		[Parameter(
			Position = 0,
			ParameterSetName = "Enabled",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Enabled { get; set; }

		/// <summary>
		/// Defaults to an empty array so the Type.Length check in Postprocess works when the
		/// parameter is not bound; ValidateNotNullOrEmpty stops an empty array from being passed
		/// explicitly.
		/// </summary>
		[Parameter(
			Position = 0,
			ParameterSetName = "Type",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string[] Type { get; set; } = new string[] { };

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
					if (_entity.Type == EntityType.DeviceRegistration)
					{
						lookupTable.Add(_entity.ID);
					}
				}
			}
		}

		protected override void Postprocess(GaldezoContext context)
		{
			List<object> _deviceRegistrations = new List<object>(lookupTable.Count);
			switch (lookupTable.Count)
			{
				// One ID is fetched with Get; several are matched against a single List call,
				// which keeps server order and leaves out IDs that are not listed.
				case 1:
					{
						_deviceRegistrations.Add(context.Root.DeviceRegistrations.Get(lookupTable.First()));
						break;
					}

				default:
					{
						if (lookupTable.Count > 1)
						{
							foreach (DeviceRegistration _deviceRegistration in context.Root.DeviceRegistrations.List())
							{
								if (lookupTable.Contains(_deviceRegistration.ID))
								{
									_deviceRegistrations.Add(_deviceRegistration);
								}
							}

							break;
						}

						// Type matching happens locally over the full listing. The values go into
						// a HashSet with the default comparer, so a registration matches only when
						// its Type equals one of them exactly, case included; Type @('a','b')
						// keeps registrations typed a or b.
						if (Type.Length > 0)
						{
							HashSet<string> _types = new HashSet<string>(Type);
							foreach (DeviceRegistration _deviceRegistration in context.Root.DeviceRegistrations.List())
							{
								if (_types.Contains(_deviceRegistration.Type))
								{
									_deviceRegistrations.Add(_deviceRegistration);
								}
							}

							break;
						}

						if (Search != null)
						{
							_deviceRegistrations.AddRange(context.Root.DeviceRegistrations.List(new Dictionary<string, object>()
							{
								{ DeviceRegistrationFilter.Search , Search }
							}));

							break;
						}

						if (Name != null)
						{
							// Name is lowercased and run through WildcardToRegex, then prefixed
							// with NameFilter.Prefix and closed with $.
							_deviceRegistrations.AddRange(context.Root.DeviceRegistrations.List(new Dictionary<string, object>()
							{
								{ DeviceRegistrationFilter.Name , NameFilter.Prefix + WildcardToRegex(Name.ToLower()) + "$" }
							}));

							break;
						}

						_deviceRegistrations.AddRange(context.Root.DeviceRegistrations.List());
						break;
					}
			}

			WriteObject(_deviceRegistrations, true);
		}
	}
}
