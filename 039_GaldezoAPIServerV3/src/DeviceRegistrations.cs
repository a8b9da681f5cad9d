/*
 * Collection wrapper for device registrations under "/registrations". Create posts to the base
 * itself, and the per-item calls use "{base}/{id}" with no action suffix. Results come back typed
 * as DeviceRegistration, the base class of the certificate registration types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	public class DeviceRegistrations
	{
		readonly RestClient client;
		readonly string baseURI;

		internal DeviceRegistrations(RestClient client, string baseURI)
		{
			this.client = client;
			this.baseURI = baseURI + "/registrations";
		}

		public DeviceRegistration Create(DeviceRegistration data)
		{
			return client.Create<DeviceRegistration>(baseURI, data);
		}

		public DeviceRegistration Get(Guid id)
		{
			return client.Get<DeviceRegistration>(baseURI + "/" + id.ToString());
		}

		public IEnumerable<DeviceRegistration> List()
		{
			return client.List<DeviceRegistration>(baseURI);
		}

		public IEnumerable<DeviceRegistration> List(IDictionary<string, object> parameters)
		{
			return client.List<DeviceRegistration>(client.ConstructPath(baseURI, parameters));
		}

		public DeviceRegistration Patch(DeviceRegistration data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public DeviceRegistration Patch(Guid id, DeviceRegistration data, HashSet<string> changes)
		{
			// The id argument alone selects the path; the overload above takes it from data.ID.
			return client.Patch<DeviceRegistration>(baseURI + "/" + id.ToString(), data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(baseURI + "/" + id.ToString());
		}
	}
}
