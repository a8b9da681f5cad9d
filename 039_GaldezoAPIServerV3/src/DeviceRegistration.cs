/*
 * Base device registration entity from which the certificate registration types derive. Type has a
 * protected setter, so its value comes from the server. Patch and Delete act on this instance's
 * path with no action suffix.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeviceRegistration")]
	public class DeviceRegistration : Entity<Guid>
	{
		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public bool Enabled { get; set; }

		[RestProperty]
		public string Description { get; set; }

		[RestProperty]
		public string Type { get; protected set; }

		public Events AuditingEvents { get { return new Events(client, path, EventKind.Auditing); } }

		public DeviceRegistration() { }

		public DeviceRegistration(Guid id) : base(id) { }

		public DeviceRegistration Patch(HashSet<string> changes)
		{
			// Sends this instance's current values together with the given change set.
			return Patch(this, changes);
		}

		public DeviceRegistration Patch(DeviceRegistration data, HashSet<string> changes)
		{
			return client.Patch<DeviceRegistration>(path, data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}
}
