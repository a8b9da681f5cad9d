/*
 * Describes a server record whose attribute-marked properties are exchanged with the REST service.
 * Related resources are reached through the client and path it carries from its Entity base.
 * Settings and AuditingEvents each build a fresh wrapper on every access, rooted at this server's
 * path.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;
	using global::System.Net;

	[RestResource(Name = "Galdezo.Server.BLL.Server", Type = RestResourceType.Entity)]
	public class Server: Entity<Guid>
	{
		[RestProperty()]
		public String Name {
			get;
			set;
		}
		[RestProperty()]
		public ServerType Type {
			get;
			set;
		}
		[RestProperty()]
		public Boolean Maintenance {
			get;
			set;
		}
		[RestProperty()]
		public String FQDN {
			get;
			set;
		}
		[RestProperty()]
		public IPAddress IP {
			get;
			set;
		}
		[RestProperty()]
		public Version Version {
			get;
			set;
		}
		[RestProperty()]
		public Uri URL {
			get;
			set;
		}
		[RestProperty()]
		public String RPC {
			get;
			set;
		}
		[RestProperty()]
		public String Description {
			get;
			set;
		}
		public Settings Settings {
			get
			{
				return new Settings(client, path);
			}
		}
		public Events AuditingEvents {
			get
			{
				return new Events(client, path, EventKind.Auditing);
			}
		}
		public Server()
			: base()
		{
		}
		public Server(Guid id)
			: base(id)
		{
		}
		public Server Patch(HashSet<String> changes)
		{
			// Sends this instance itself as the payload; changes is turned into an array of
			// property names for the client.
			return this.Patch(this, changes);
		}
		public Server Patch(Server data, HashSet<String> changes)
		{
			return this.client.Patch<Server>(this.path, data, changes.ToArray());
		}
		public void Delete()
		{
			this.client.Delete(this.path);
		}
	}
}
