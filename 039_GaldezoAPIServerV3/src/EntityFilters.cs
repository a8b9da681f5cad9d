/*
 * Defines the EntityFilter entity and the EntityFilters accessor for the single filter held under
 * a parent's "/entityfilter" path. A filter whose ID is Guid.Empty is treated as absent. Set
 * decides between patching only Operator and a full set call, depending on force and on whether a
 * filter already exists. The entity reaches its filter sets through Sets, built from its own path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.EntityFilter")]
    public class EntityFilter : Entity<Guid>
    {
        [RestProperty]
        public FilterSetOperator Operator { get; set; }

        #region Children

        public FilterSets Sets => new FilterSets(client, path);

        #endregion Children

        public EntityFilter()
        {
        }

        public EntityFilter(Guid id) : base(id)
        {
        }

        #region Entity overrides

        public EntityFilter Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public EntityFilter Patch(EntityFilter data, HashSet<string> changes)
        {
            return client.Patch<EntityFilter>(path, data, changes.ToArray());
        }

        public void Delete()
        {
            client.Delete(path);
        }

        #endregion
    }

	public class EntityFilters
	{
		private readonly RestClient context;
		private readonly string path;

		internal EntityFilters(RestClient context, string path)
		{
			this.context = context;
			this.path = path + "/entityfilter";
		}

		public EntityFilter Get()
		{
		    var entityFilter = context.Get<EntityFilter>(path);
		    // An empty Guid ID from the server counts as no filter, so callers get null instead of
		    // a blank object.
		    return entityFilter != null && entityFilter.ID.Equals(Guid.Empty) ? null : entityFilter;
		}

		public EntityFilter Set(EntityFilter entityFilter, bool force = false)
		{
            // Can't set the EntityFilter without an ID as the POST would be treated in BLL as create...
			var exists = force || !entityFilter.ID.Equals(Guid.Empty) ? entityFilter : context.Get<EntityFilter>(path);
            // Traced cases: with force, Set is always called; with a non-empty ID, only Operator
            // is patched; with an empty ID, the stored filter is fetched and Operator is patched
            // if that filter has an ID, otherwise Set is called.
            if (!force && exists != null && !exists.ID.Equals(Guid.Empty))
			    return context.Patch<EntityFilter>(path, entityFilter, "Operator");

            return context.Set<EntityFilter>(path, entityFilter);
		}

        public EntityFilter Patch(EntityFilter data, HashSet<string> changes)
        {
            return Patch(data.ID, data, changes);
        }

        public EntityFilter Patch(Guid id, EntityFilter data, HashSet<string> changes)
        {
            // Unlike Set, this Patch adds "/<id>" to the path.
            return context.Patch<EntityFilter>(path + "/" + id.ToString(), data, changes.ToArray());
        }

        public void Delete()
        {
            // Delete works on the single filter's path and needs no ID.
            context.Delete(path);
        }
    }
}
