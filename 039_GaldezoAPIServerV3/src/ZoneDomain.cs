namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	[RestResource(Name = "Galdezo.Server.BLL.ZoneDomain", Type = RestResourceType.Entity)]
	public class ZoneDomain : Entity<Guid>
	{
		[RestProperty] public String Name { get; set; }
		[RestProperty] public Boolean Enabled { get; set; }
		[RestProperty] public Boolean Default { get; protected set; }
		[RestProperty] public String VirtualHost { get; set; }
		[RestProperty] public String Description { get; set; }
		[RestProperty] public Certificate Certificate { get; set; }
		[RestProperty] public Boolean AcmeEnabled { get; set; }
		[RestProperty] public AcmeProvider AcmeProvider { get; set; }
		[RestProperty] public String[] AcmeContacts { get; set; }

		public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

		public ZoneDomain()
			: base()
		{
		}
		public ZoneDomain(Guid id)
			: base(id)
		{
		}
		public ZoneDomain Patch(ZoneDomain data, HashSet<String> changes)
		{
			return client.Patch<ZoneDomain>(path, data, changes.ToArray());
		}
		public void Delete()
		{
			client.Delete(path);
		}
		// The order that runs (or last ran) for the domain's certificate.
		public Task GetAcmeOrder()
		{
			return client.Action<Task>(path + "/acmeCurrentOrder", new Dictionary<string, object>());
		}
		// Starts a new certificate order.
		public Task RequestAcmeOrder()
		{
			return client.Action<Task>(path + "/acmeNewOrder", new Dictionary<string, object>());
		}
	}
}
