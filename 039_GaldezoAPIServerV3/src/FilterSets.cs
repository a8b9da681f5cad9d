/*
 * Defines the FilterSet entity and the FilterSets accessor for sets stored under a parent's
 * "/filtersets" path. A set's own Patch and Delete use the entity path from its base, while the
 * accessor builds ".../filtersets/<id>" URLs from its context and parent path. Filters inside a
 * set are reached through the Filters property, so the chain is entity filter, then sets, then
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.FilterSet")]
    public class FilterSet : Entity<Guid>
    {
        #region Children

        /// <summary>
        /// A new Filters accessor under this set's path is built on each read.
        /// </summary>
        public Filters Filters => new Filters(client, path);

        #endregion Children

        /// <summary>
        /// The public parameterless constructor lets callers build a new set to pass to Create.
        /// </summary>
        public FilterSet()
        {
        }

        public FilterSet(Guid id) : base(id)
        {
        }

        #region Entity overrides

        /// <summary>
        /// Patches with this object as data, sending only the names in changes.
        /// </summary>
        public FilterSet Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public FilterSet Patch(FilterSet data, HashSet<string> changes)
        {
            return client.Patch<FilterSet>(path, data, changes.ToArray());
        }

        public void Delete()
        {
            client.Delete(path);
        }

        #endregion
    }

    public class FilterSets
    {
        private readonly RestClient context;
        private readonly string path;

        internal FilterSets(RestClient context, string path)
        {
            this.context = context;
            this.path = path + "/filtersets";
        }

        public FilterSet Create(FilterSet data)
        {
            return context.Create<FilterSet>(path, data);
        }

        public FilterSet Get(Guid id)
        {
            return context.Get<FilterSet>(path + "/" + id.ToString());
        }

        public IEnumerable<FilterSet> List()
        {
            return context.List<FilterSet>(path);
        }

        public IEnumerable<FilterSet> List(IDictionary<string, object> parameters)
        {
            return context.List<FilterSet>(context.ConstructPath(path, parameters));
        }

        public FilterSet Patch(FilterSet data, HashSet<string> changes)
        {
            // The target URL is taken from data.ID, so a set without an ID patches
            // ".../filtersets/" followed by the empty Guid.
            return Patch(data.ID, data, changes);
        }

        public FilterSet Patch(Guid id, FilterSet data, HashSet<string> changes)
        {
            return context.Patch<FilterSet>(path + "/" + id.ToString(), data, changes.ToArray());
        }

        public void Delete(Guid id)
        {
            context.Delete(path + "/" + id.ToString());
        }
    }
}
