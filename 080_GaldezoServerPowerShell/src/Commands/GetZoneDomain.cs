/*
 * Lists the domains of a zone, filtered by IDs, by a search term or by a name pattern. IDs from
 * every input record are pooled in a set during ProcessRecord. Postprocess then picks one query: a
 * direct Get for a single ID, a full listing filtered locally for several, a server-side search or
 * name filter, or the whole list.
 */
using System;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Galdezo.API.Server.V3;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoZoneDomain", DefaultParameterSetName = "None")]
	[OutputType("ZoneDomain")]
	public class GetZoneDomain : BaseCmdlet
	{
		/// <summary>
		/// Pooled across pipeline records, and the set drops duplicates, so IDs A, B, A count as
		/// two and take the listing branch rather than the single Get.
		/// </summary>
		readonly HashSet<Guid> mIDFilter = new HashSet<Guid>();

		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNull]
		public Types.Zone Zone { get; set; }

		[Parameter(Position = 1, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Guid[] ID { get; set; }

		[Parameter(Position = 1, ParameterSetName = "Search", Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Search { get; set; }

		[Parameter(Position = 1, ParameterSetName = "Name", Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ID != null)
				foreach (var item in ID)
					mIDFilter.Add(item);
		}

		protected override void Postprocess(GaldezoContext context)
		{
			var result = new List<object>(mIDFilter.Count);
			// Postprocess uses the Zone bound last, since Zone is also taken from the pipeline.
			var localContext = Zone.GetData();

			if (mIDFilter.Count == 1)
				result.Add(localContext.Domains.Get(mIDFilter.First()));
			else if (mIDFilter.Count > 1)
			{
				foreach (var domain in localContext.Domains.List())
				{
					if (mIDFilter.Contains(domain.ID))
						result.Add(domain);
				}
			}
			else if (Search != null)
				result.AddRange(localContext.Domains.List(new Dictionary<string, object>() { ["search"] = Search }));
			else if (Name != null)
				result.AddRange(localContext.Domains.List(new Dictionary<string, object>() { ["name"] = "^" + WildcardToRegex(Name.ToLower()) + "$" }));
			else
				result.AddRange(localContext.Domains.List());

			WriteObject(result, true);
		}
	}
}
