/*
 * Wraps the access-policy REST calls. AccessPolicies works on the "/policies" collection under a
 * parent path and keys items by Guid. AccessPolicy and its role and script subclasses are the
 * entities these calls return. Collection calls build "{parent}/policies/{id}" themselves, while
 * entity Patch and Delete use the client and path held by the Entity base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	public class AccessPolicies
	{
		readonly RestClient client;
		readonly string path;

		internal AccessPolicies(RestClient client, string path)
		{
			this.client = client;
			// The suffix is fixed at construction and every method below appends to it. For
			// example, parent "p" gives "p/policies", and Get(id) requests "p/policies/{id}".
			this.path = path + "/policies";
		}

		public AccessPolicy Create(AccessPolicy data)
		{
			return client.Create<AccessPolicy>(path, data);
		}

		public AccessPolicy Get(Guid id)
		{
			// A Guid's string form holds only hex digits and hyphens, so it is appended without
			// escaping.
			return client.Get<AccessPolicy>(path + "/" + id);
		}

		public IEnumerable<AccessPolicy> List()
		{
			return client.List<AccessPolicy>(path);
		}

		public IEnumerable<AccessPolicy> List(IDictionary<string, object> parameters)
		{
			return client.List<AccessPolicy>(client.ConstructPath(path, parameters));
		}

		public AccessPolicy Patch(AccessPolicy data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public AccessPolicy Patch(Guid id, AccessPolicy data, HashSet<string> changes)
		{
			// changes.ToArray() throws ArgumentNullException when changes is null, before any
			// request is made.
			return client.Patch<AccessPolicy>(path + "/" + id, data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(path + "/" + id);
		}
	}

	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.AccessPolicy")]
	public class AccessPolicy : Entity<Guid>
	{
		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public AccessPolicyType Type { get; protected set; }

		[RestProperty]
		public string Script { get; internal set; }

		[RestProperty]
		public bool Builtin { get; protected set; }

		[RestProperty]
		public string Description { get; set; }

		/// <summary>
		/// Each read builds a new Events wrapper over this policy's path, limited to auditing
		/// events, and nothing is cached.
		/// </summary>
		public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

		internal AccessPolicy()
		{}

		internal AccessPolicy(Guid id)
		:base(id)
		{}

		public AccessPolicy Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public AccessPolicy Patch(AccessPolicy data, HashSet<string> changes)
		{
			return client.Patch<AccessPolicy>(path, data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}

	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PolicyRole")]
	public class AccessPolicyRole : AccessPolicy
	{
		[RestProperty]
		public HashSet<string> Privileges { get; set; }

		public AccessPolicyRole()
		{}

		public AccessPolicyRole(Guid id)
		:base(id)
		{}
	}

	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PolicyScript")]
	public class AccessPolicyScript : AccessPolicy
	{
		/// <summary>
		/// Hides the base Script, whose setter is internal, so script policies get a public setter
		/// that writes through to the same stored value.
		/// </summary>
		[RestProperty]
		public new string Script
		{
			get { return base.Script; }
			set { base.Script = value; }
		}

		public AccessPolicyScript()
		{}

		public AccessPolicyScript(Guid id)
		:base(id)
		{}
	}
}
