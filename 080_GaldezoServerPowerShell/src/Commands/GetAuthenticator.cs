/*
 * Finds authenticators in two phases: ProcessRecord runs for each bound input and gathers IDs from
 * ID and from Authenticator-typed EntityRef values into one set. Postprocess must run after the
 * last record, because it reads that set. It chooses one server query from how many IDs were
 * gathered, or from Search or Name when none were.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoAuthenticator", DefaultParameterSetName = "None")]
	[OutputType("Authenticator")]
	public class GetAuthenticator : BaseCmdlet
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
					// References of other types are dropped; if none remain, Postprocess takes the
					// Search, Name or list-all path instead.
					if (_entity.Type == EntityType.Authenticator)
					{
						lookupTable.Add(_entity.ID);
					}
				}
			}
		}

		protected override void Postprocess(GaldezoContext context)
		{
			List<object> _authenticators = new List<object>(lookupTable.Count);
			switch (lookupTable.Count)
			{
				// Exactly one ID is fetched directly with Get.
				case 1:
					{
						_authenticators.Add(context.Root.Authenticators.Get(lookupTable.First()));
						break;
					}

				default:
					{
						// Several IDs use a single List call that is filtered locally, so results
						// follow server order and IDs that List does not return are absent; IDs
						// {A, B} against a listing of A and C give only A.
						if (lookupTable.Count > 1)
						{
							foreach (API.Server.V3.Authenticator _authenticator in context.Root.Authenticators.List())
							{
								if (lookupTable.Contains(_authenticator.ID))
								{
									_authenticators.Add(_authenticator);
								}
							}

							break;
						}

						if (Search != null)
						{
							_authenticators.AddRange(context.Root.Authenticators.List(new Dictionary<string, object>()
							{
								{ AuthenticatorFilter.Search, Search }
							}));

							break;
						}

						if (Name != null)
						{
							_authenticators.AddRange(context.Root.Authenticators.List(new Dictionary<string, object>()
							{
								{ AuthenticatorFilter.Name, NameFilter.Prefix + WildcardToRegex(Name.ToLower()) + "$" }
							}));

							break;
						}

						// Reached with no IDs, Search or Name, as when the cmdlet runs in the
						// parameterless None set.
						_authenticators.AddRange(context.Root.Authenticators.List());
						break;
					}
			}

			// Passing true enumerates the list, so each authenticator is written as its own
			// pipeline object.
			WriteObject(_authenticators, true);
		}
	}
}
