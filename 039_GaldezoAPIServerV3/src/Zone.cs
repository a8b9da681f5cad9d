namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	[RestResource(Name = "Galdezo.Server.BLL.Zone", Type = RestResourceType.Entity)]
	public class Zone : Entity<Guid>
	{
		[RestProperty] public String Name { get; set; }
		[RestProperty] public Boolean Enabled { get; set; }
		[RestProperty] public Boolean Primary { get; protected set; }
		[RestProperty] public String VirtualHost { get; set; }
		[RestProperty] public String Description { get; set; }
		[RestProperty] public Boolean HstsEnabled { get; set; }
		[RestProperty] public Int32 HstsMaxAge { get; set; }
		[RestProperty] public Boolean HstsPreload { get; set; }
		[RestProperty] public Boolean HstsIncludeSubDomains { get; set; }
		[RestProperty] public Boolean CspEnforce { get; set; }
		[RestProperty] public Boolean CspReporting { get; set; }
		[RestProperty] public Uri CspReportingUrl { get; set; }
		[RestProperty] public Boolean CspForceSecure { get; set; }
		[RestProperty] public List<String> CspFrameSites { get; set; }
		[RestProperty] public Boolean CorsAuthEnabled { get; set; }
		[RestProperty] public List<String> CorsAuthSites { get; set; }
		[RestProperty] public GaldezoLicense License { get; protected set; }
		[RestProperty] public DateTime? LastLogin { get; protected set; }

		public ZoneDomains Domains => new ZoneDomains(client, path);
		public Events Events => new Events(client, path, EventKind.Events);
		public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

		public Zone()
			: base()
		{
		}
		public Zone(Guid id)
			: base(id)
		{
		}
		public Zone Patch(Zone data, HashSet<String> changes)
		{
			return client.Patch<Zone>(path, data, changes.ToArray());
		}
		public void SetPrimary()
		{
			client.Action(path + "/setPrimary", new Dictionary<string, object>());
		}
		public void RecoverAdminUser(String username, String password, Boolean create = true, Boolean update = true)
		{
			client.Action(path + "/recoverAdminUser", new Dictionary<string, object> { { "username", username }, { "password", password }, { "create", create }, { "update", update } });
		}
		public Task InstallLicense(String key)
		{
			return client.Action<Task>(path + "/installLicense", new Dictionary<string, object> { { "key", key } });
		}
		public void RemoveLicense()
		{
			client.Action(path + "/removeLicense", new Dictionary<string, object>());
		}
	}
}
