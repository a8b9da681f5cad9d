/*
 * Models contexts: a base Context entity, filter-based and script-based subtypes, the nested
 * filter structure, and a Contexts collection under the parent path plus "/contexts". An instance
 * hands out Variables, Settings and auditing Events views built on its own path, and it patches or
 * deletes itself there. Filters nest three levels: ContextFilters pairs a FilterSetOperator with
 * Sets, each ContextFilterSet holds Filters, and each ContextFilterFilter has a type, value,
 * operator and settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Context")]
    public class Context : Entity<Guid> {
        [RestProperty] public string Name { get; set; }
        /// <summary>
        /// With a protected setter, Type cannot be assigned from outside the class hierarchy.
        /// </summary>
        [RestProperty] public ContextType Type { get; protected set; }
        [RestProperty] public bool Authenticator { get; set; }
        [RestProperty] public string Description { get; set; }
        [RestProperty] public Int32 Priority { get; set; }
        [RestProperty] public bool Enabled { get; set; }
        /// <summary>
        /// The internal setter makes Script read-only outside the assembly. ContextScript exposes
        /// it again with a public setter.
        /// </summary>
        [RestProperty] public string Script { get; internal set; }


        /// <summary>
        /// Variables and Settings are built fresh on each read and rooted at this context's path.
        /// </summary>
        public Variables Variables {
            get { return new Variables(client, path); }
        }

        public Settings Settings {
            get { return new Settings(client, path); }
        }


        public Events AuditingEvents {
            get { return new Events(client, path, EventKind.Auditing); }
        }


        /// <summary>
        /// Both constructors are internal, so outside code cannot build a plain Context. The public
        /// ContextFilter and ContextScript constructors are the way to create one.
        /// </summary>
        internal Context() : base()
        {}

        internal Context(Guid id) : base(id)
        {}

        public Context Patch(HashSet<string> changes) {
            return Patch(this, changes);
        }

        public Context Patch(Context data, HashSet<string> changes) {
            return client.Patch<Context>(path, data, changes.ToArray());
        }

        public void Delete() {
            client.Delete(path);
        }
    }

    /// <summary>
    /// Innermost level of the filter tree, held in the Filters array of a ContextFilterSet.
    /// </summary>
    [RestResource]
    public class ContextFilterFilter {
        [RestProperty] public Dictionary<string, Object> Settings { get; set; }
        [RestProperty] public String Type { get; set; }
        [RestProperty] public String Value { get; set; }
        [RestProperty] public FilterOperator Operator { get; set; }
    }

    [RestResource]
    public class ContextFilterSet {
        [RestProperty] public ContextFilterFilter[] Filters { get; set; }
    }

    /// <summary>
    /// Top level of the filter tree: one set operator over the array of filter sets.
    /// </summary>
    [RestResource]
    public class ContextFilters {
        [RestProperty] public FilterSetOperator Operator { get; set; }
        [RestProperty] public ContextFilterSet[] Sets { get; set; }
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.ContextFilter")]
    public class ContextFilter : Context {
        [RestProperty] public ContextFilters Filters { get; set; }
        public ContextFilter() : base()
        {}

        public ContextFilter(Guid id) : base(id)
        {}
    }

    public class Contexts {
        private readonly RestClient client;
        private readonly string path;

		internal Contexts(RestClient c, string p) {
			this.client = c;
            this.path   = p + "/contexts";
        }

        public Context Create(Context data) {
            return client.Create<Context>(path, data);
        }

        public Context Get(Guid id) {
            return client.Get<Context>(path + "/" + id);
        }

        public IEnumerable<Context> List() {
            return client.List<Context>(path);
        }

        public IEnumerable<Context> List(IDictionary<string, object> parameters) {
            return client.List<Context>(client.ConstructPath(path, parameters));
        }

        /// <summary>
        /// The path ID is taken from data.ID, so data must already carry the context's ID.
        /// </summary>
        public Context Patch(Context data, HashSet<string> changes) {
            return Patch(data.ID, data, changes);
        }

        public Context Patch(Guid id, Context data, HashSet<string> changes) {
            return client.Patch<Context>(path + "/" + id, data, changes.ToArray());
        }

        public void Delete(Guid id) {
            client.Delete(path + "/" + id);
        }
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.ContextScript")]
    public class ContextScript : Context {
        /// <summary>
        /// The new keyword hides the base Script property. Both accessors go through base.Script,
        /// so the two views read and write one value.
        /// </summary>
        [RestProperty] new public string Script {
            get { return base.Script; }
            set { base.Script = value; }
        }
        public ContextScript() : base()
        {}

        public ContextScript(Guid id) : base(id)
        {}
    }
}
