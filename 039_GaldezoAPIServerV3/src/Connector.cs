/*
 * Models a connector resource and the collection that manages connectors through a shared
 * RestClient. A Connector instance acts on its own inherited path, while Connectors builds paths
 * as the parent path plus "/connectors", adding "/" and the Guid for single items. Patch sends the
 * data together with the change set turned into an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Connector")]
    public class Connector : Entity<Guid> {
        [RestProperty] public string Name { get; set; }
        [RestProperty] public string Type { get; set; }
        [RestProperty] public string Prefix { get; set; }
        [RestProperty] public bool Enabled { get; set; }
        [RestProperty] public Entity<Guid> Target { get; set; }
        [RestProperty] public ConnectorMethod Method { get; set; }
        [RestProperty] public ConnectorDirection Direction { get; set; }
        [RestProperty] public ConnectorPackageType PackageType { get; set; }
        /// <summary>
        /// Callers can only read LastRun; only this class or a subclass assigns it, as the copy
        /// constructor does.
        /// </summary>
        [RestProperty] public DateTime? LastRun { get; protected set; }
        [RestProperty] public string Description { get; set; }
        [RestProperty] public Dictionary<string, Object> Settings { get; set; }

        /// <summary>
        /// Each read builds a new auditing Events view on this connector's path, so listing goes to
        /// the "/audits" subpath.
        /// </summary>
        public Events AuditingEvents {
            get { return new Events(client, path, EventKind.Auditing); }
        }


        public Connector() : base()
        {}

        public Connector(Guid id) : base(id)
        {}

        /// <summary>
        /// Uses the parameterless base constructor, so the copy does not take the source's ID.
        /// Target and Settings are assigned by reference, so the copy and the source share the same
        /// objects.
        /// </summary>
        public Connector(Connector connector)
            : base()
        {
            Name        = connector.Name;
            Type        = connector.Type;
            Prefix      = connector.Prefix;
            Enabled     = connector.Enabled;
            Target      = connector.Target;
            Method      = connector.Method;
            Direction   = connector.Direction;
            PackageType = connector.PackageType;
            LastRun     = connector.LastRun;
            Description = connector.Description;
            Settings    = connector.Settings;
        }

        public Connector Patch(HashSet<string> changes) {
            return Patch(this, changes);
        }

        public Connector Patch(Connector data, HashSet<string> changes) {
            return client.Patch<Connector>(path, data, changes.ToArray());
        }

        public void Delete() {
            client.Delete(path);
        }
    }

    public class Connectors {
        private readonly RestClient client;
        private readonly string path;

		internal Connectors(RestClient c, string p) {
			this.client = c;
            this.path   = p + "/connectors";
        }

        public Connector Create(Connector data) {
            // Direction picks the body type. Every value except Pull wraps the data in a
            // ConnectorPush, and Pull wraps it in a ConnectorPull.
            return client.Create<Connector>(path, data.Direction != ConnectorDirection.Pull ? (Connector) new ConnectorPush(data) : (Connector) new ConnectorPull(data));
        }

        public Connector Get(Guid id) {
            return client.Get<Connector>(path + "/" + id);
        }

        public IEnumerable<Connector> List() {
            return client.List<Connector>(path);
        }

        public IEnumerable<Connector> List(IDictionary<string, object> parameters) {
            return client.List<Connector>(client.ConstructPath(path, parameters));
        }

        /// <summary>
        /// The ID comes from data.ID, so with parent path "/x" the request goes to
        /// "/x/connectors/&lt;data.ID&gt;".
        /// </summary>
        public Connector Patch(Connector data, HashSet<string> changes) {
            return Patch(data.ID, data, changes);
        }

        public Connector Patch(Guid id, Connector data, HashSet<string> changes) {
            return client.Patch<Connector>(path + "/" + id, data, changes.ToArray());
        }

        public void Delete(Guid id) {
            client.Delete(path + "/" + id);
        }
    }
}
