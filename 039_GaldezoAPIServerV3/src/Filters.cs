/*
 * Defines the Filter entity and the Filters accessor for filters under a filter set's "/filters"
 * path. A Filter carries Type, Value, Operator, Context and a Settings dictionary, all settable
 * and sent as REST properties. Its own Patch and Delete use the entity path from its base, while
 * the accessor builds ".../filters/<id>" URLs. Attributes gives an accessor scoped to the filter's
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Filter")]
    public class Filter : Entity<Guid>
    {
        /// <summary>
        /// Settings is a free-form name-to-value map that the REST client sends as it is.
        /// </summary>
        [RestProperty] public Dictionary<string, object> Settings { get; set; }
        [RestProperty] public string Type { get; set; }
        [RestProperty] public string Value { get; set; }
        [RestProperty] public FilterOperator Operator { get; set; }
        [RestProperty] public FilterContext Context { get; set; }

        #region Children

        /// <summary>
        /// A new EntityAttributes accessor for this filter's path is built on each read.
        /// </summary>
        public EntityAttributes Attributes => new EntityAttributes(client, path);

        #endregion Children

        public Filter()
        {
        }

        public Filter(Guid id) : base(id)
        {
        }

        #region Entity overrides

        /// <summary>
        /// The changes set names the properties to send, as EntityFilters.Set does with "Operator".
        /// </summary>
        public Filter Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public Filter Patch(Filter data, HashSet<string> changes)
        {
            return client.Patch<Filter>(path, data, changes.ToArray());
        }

        public void Delete()
        {
            client.Delete(path);
        }

        #endregion
    }

    public class Filters
    {
        private readonly RestClient context;
        private readonly string path;

        internal Filters(RestClient context, string path)
        {
            this.context = context;
            this.path = path + "/filters";
        }

        public Filter Create(Filter data)
        {
            return context.Create<Filter>(path, data);
        }

        public Filter Get(Guid id)
        {
            return context.Get<Filter>(path + "/" + id.ToString());
        }

        public IEnumerable<Filter> List()
        {
            return context.List<Filter>(path);
        }

        public IEnumerable<Filter> List(IDictionary<string, object> parameters)
        {
            // Parameters are turned into the request path by ConstructPath before listing.
            return context.List<Filter>(context.ConstructPath(path, parameters));
        }

        public Filter Patch(Filter data, HashSet<string> changes)
        {
            // Patching by data uses data.ID to build the target URL.
            return Patch(data.ID, data, changes);
        }

        public Filter Patch(Guid id, Filter data, HashSet<string> changes)
        {
            return context.Patch<Filter>(path + "/" + id.ToString(), data, changes.ToArray());
        }

        public void Delete(Guid id)
        {
            context.Delete(path + "/" + id.ToString());
        }
    }
}
