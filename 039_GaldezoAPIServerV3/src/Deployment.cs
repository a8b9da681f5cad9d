/*
 * Models a deployment entity and its collection under the parent path plus "/deployments". A
 * Deployment hands out Assignments, Actions, auditing Events and general Events views scoped to
 * its own path. It exposes its entity filter through a property and can clone itself under a new
 * name through a server action. Deployments forwards create, get, list, patch and delete to the
 * RestClient.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Deployment")]
    public class Deployment : Entity<Guid> {
        [RestProperty] public string Name { get; set; }
        [RestProperty] public bool Enabled { get; set; }
        [RestProperty] public string Description { get; set; }


        public DeploymentAssignments Assignments {
            get { return new DeploymentAssignments(client, path); }
        }

        public DeploymentActions Actions {
            get { return new DeploymentActions(client, path); }
        }


        /// <summary>
        /// Each get or set creates a new EntityFilters view and makes a call through it; nothing is
        /// stored on the deployment, so two reads mean two Get calls.
        /// </summary>
        public EntityFilter Filters {
            get { return new EntityFilters(client, path).Get(); }
            // Assigning null deletes the filter. Any other value is written with replace set to
            // true.
            set {           if (value == null)
                                new EntityFilters(client, path).Delete();
                            else
                                new EntityFilters(client, path).Set(value, true);
            }
        }

        /// <summary>
        /// Writes the filter with the given replace flag, which defaults to false, unlike the
        /// property setter.
        /// </summary>
        public EntityFilter Set(EntityFilter entityFilter, HashSet<string> changes, bool replace = false) {
            return (new EntityFilters(client, path).Set(entityFilter, replace));
        }


        public Events AuditingEvents {
            get { return new Events(client, path, EventKind.Auditing); }
        }

        /// <summary>
        /// Same view type as AuditingEvents but with EventKind.Events, so it lists under "/events"
        /// instead of "/audits".
        /// </summary>
        public Events Events {
            get { return new Events(client, path, EventKind.Events); }
        }


        public Deployment() : base()
        {}

        public Deployment(Guid id) : base(id)
        {}

        /// <summary>
        /// Posts a single "name" entry to "/clone" under this deployment's path and returns the
        /// Deployment the action yields.
        /// </summary>
        public Deployment Clone(String name) {
            return client.Action<Deployment>(path + "/clone", new Dictionary<string, object> {
                { "name", name }
            });
        }

        public Deployment Patch(HashSet<string> changes) {
            return Patch(this, changes);
        }

        public Deployment Patch(Deployment data, HashSet<string> changes) {
            return client.Patch<Deployment>(path, data, changes.ToArray());
        }

        public void Delete() {
            client.Delete(path);
        }
    }

    public class Deployments {
        private readonly RestClient client;
        private readonly string path;

		internal Deployments(RestClient c, string p) {
			this.client = c;
            this.path   = p + "/deployments";
        }

        public Deployment Create(Deployment data) {
            return client.Create<Deployment>(path, data);
        }

        public Deployment Get(Guid id) {
            return client.Get<Deployment>(path + "/" + id);
        }

        public IEnumerable<Deployment> List() {
            return client.List<Deployment>(path);
        }

        public IEnumerable<Deployment> List(IDictionary<string, object> parameters) {
            return client.List<Deployment>(client.ConstructPath(path, parameters));
        }

        /// <summary>
        /// The path ID comes from data.ID.
        /// </summary>
        public Deployment Patch(Deployment data, HashSet<string> changes) {
            return Patch(data.ID, data, changes);
        }

        public Deployment Patch(Guid id, Deployment data, HashSet<string> changes) {
            return client.Patch<Deployment>(path + "/" + id, data, changes.ToArray());
        }

        public void Delete(Guid id) {
            client.Delete(path + "/" + id);
        }
    }
}
