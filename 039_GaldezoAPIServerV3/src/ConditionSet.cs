/*
 * Condition set entity whose Filters property is a live view of the server. Each get or set builds
 * a fresh EntityFilters on this instance's path and calls it at once.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.ConditionSet")]
	public class ConditionSet : Entity<Guid>
	{
		// Query keys Get-GaldezoConditionSet (080) lists condition sets by.
		public const string API_SUMMARY_COMMENT = "search";
		public const string API_INFO_NAME = "name";

		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public string Description { get; set; }

		public EntityFilter Filters
		{
			get
			{
				return new EntityFilters(client, path).Get();
			}
			set
			{
				// Assigning null removes the filter on the server instead of sending an empty one.
				// Any other value replaces the existing filter, because Set is called with true.
				if(value == null)
				{
					new EntityFilters(client, path).Delete();
				}
				else
				{
					new EntityFilters(client, path).Set(value, true);
				}
			}
		}
		
		public Events AuditingEvents { get { return new Events(client, path, EventKind.Auditing); } }

		public ConditionSet() { }

		public ConditionSet(Guid id) : base(id) { }

		public EntityFilter Set(EntityFilter entityFilter, HashSet<string> changes, bool replace = false)
		{
			// Here replace defaults to false, whereas the Filters setter always passes true.
			return new EntityFilters(client, path).Set(entityFilter, replace);
		}

		public ConditionSet Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public ConditionSet Patch(ConditionSet data, HashSet<string> changes)
		{
			return client.Patch<ConditionSet>(path, data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}
}
