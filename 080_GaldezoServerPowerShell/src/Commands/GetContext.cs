/*
 * Returns contexts from context.Root.Contexts, selected by GUID, by identity reference, by
 * ContextType, by search text or name pattern, or all of them. ProcessRecord turns ID and
 * IdentityRef input into GUIDs in a shared set, and Postprocess later uses the set size to choose
 * a single Get or a filtered listing, falling back to Type, Search, Name or an unfiltered list
 * when the set is empty.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using IdentityRef = Galdezo.Server.PowerShell.Types.IdentityRef;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoContext", DefaultParameterSetName = "None")]
	[OutputType("Context")]
	public class GetContext : BaseCmdlet
	{
		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "ID", ValueFromPipeline = true)]
		[ValidateNotNullOrEmpty]
		public Guid[] ID { get; set; }

		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true)]
		[ValidateNotNullOrEmpty]
		public IdentityRef[] IdentityRef { get; set; }

		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Type")]
		[ValidateNotNullOrEmpty]
		public ContextType[] Type { get; set; } = new ContextType[0];

		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Search")]
		[ValidateNotNullOrEmpty]
		public string Search { get; set; }
		
		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "Name")]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		/// <summary>
		/// Persists across ProcessRecord calls; duplicates are stored once.
		/// </summary>
		private readonly HashSet<Guid> objectIDs = new HashSet<Guid>();
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ID != null)
			{
				foreach (var item in ID)
					objectIDs.Add(item);
			}
			if (IdentityRef != null)
			{
				foreach (var item in IdentityRef)
				{
					// Identity IDs are strings: for "ctxID:" followed by a GUID, Substring(6)
					// drops the six prefix characters and parses the rest. The prefix is matched
					// case-insensitively, and refs of other identity types or with an unparsable
					// GUID are skipped.
					if (item.Type == IdentityType.Context && item.ID.StartsWith("ctxID:", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(item.ID.Substring(6), out var guid))
						objectIDs.Add(guid);
				}
			}
		}
		
		protected override void Postprocess(GaldezoContext context)
		{
			var output = new List<object>(objectIDs.Count);
			// One ID calls Get; more than one lists all contexts and keeps those whose ID is in
			// the set.
			switch (objectIDs.Count)
			{
				case 1:
					output.Add(context.Root.Contexts.Get(objectIDs.First()));
					break;
				default:
					if (objectIDs.Count > 1)
					{
						foreach (var item in context.Root.Contexts.List())
						{
							if (objectIDs.Contains(item.ID))
								output.Add(item);
						}
					}
					else
					{
						// Type starts as an empty array, so Length is safe when unbound; break
						// exits the switch so Search and Name are not consulted.
						if (Type.Length > 0)
						{
							var types = new HashSet<ContextType>(Type);
							foreach (var item in context.Root.Contexts.List())
							{
								if (types.Contains(item.Type))
									output.Add(item);
							}
							break;
						}
						// Unlike connectors, the name pattern is anchored with ^ and $, so the
						// lowercased, WildcardToRegex-converted Name must match the whole context
						// name.
						if (Search != null)
							output.AddRange(context.Root.Contexts.List(new Dictionary<string, object> { ["search"] = Search }));
						else if (Name != null)
							output.AddRange(context.Root.Contexts.List(new Dictionary<string, object> { ["name"] = $"^{WildcardToRegex(Name.ToLower())}$" }));
						else
							output.AddRange(context.Root.Contexts.List());
					}
					break;
			}
			this.WriteObject(output, true);
		}
	}
}
