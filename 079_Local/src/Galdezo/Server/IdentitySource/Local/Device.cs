/*
 * Presents a stored device record as a read-only identity owned by a Provider, and finds the
 * packages and deployments that apply to it. Both lookups list the device's own ID plus one ID for
 * each collection the device resolves to. They pass that list to the base class with the session.
 */
using Galdezo.Server.BLL;
using Galdezo.Rest;
using Galdezo.Cache;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.IdentitySource.Local
{
	public class Device : Identity
	{
		private readonly DAL.Device _Device;
		private readonly Provider _Provider;
		private readonly string _ID;

		public override string ID { get { return this._ID; } }

		public override string Name
		{
			get
			{
				return this._Device.Name;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override string DisplayName
		{
			get
			{
				return this._Device.Name;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override IdentityType Type { get { return IdentityType.Device; } }

		public override IEntity Parent
		{
			get
			{
				return this._Provider;
			}
		}

		internal Device(Provider provider, DAL.Device device)
		{
			_Provider = provider;
			_Device = device;
			// The ID is an interned prefix plus the device GUID, built the same way as the other
			// local identities.
			_ID = string.Intern(d.be("", 60553) + _Device.ID.ToString());
		}

		protected override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			if (action.Equals("Delete") || action.Equals("Update")) return false;
			else return base.IsAuthorized(environment, action);
		}

		public override IEnumerable<EffectivePackage> GetEffectivePackages(RestRequestContext request)
		{
			// The device's own ID comes first. Collection membership is read through the default
			// cache, while the base lookup asks for fresh data.
			List<string> identities = new List<string>() { ID };

			foreach (Guid collection in DeviceCollections.Resolve(_Device.ID, CacheBehavior.Default))
			{
				// Each collection GUID becomes an identity string by adding a prefix, the same way
				// the device's own ID is built.
				identities.Add(string.Intern(d.be("", 58256) + collection.ToString()));
			}

			// The session is passed only when it is an EnvironmentContext; otherwise null is
			// passed.
			return base.GetEffectivePackages(request.Session as EnvironmentContext, identities.ToArray(), CacheBehavior.Fresh);
		}

		public override IEnumerable<EffectiveDeployment> GetEffectiveDeployments(RestRequestContext request)
		{
			List<string> identities = new List<string>() { ID };

			foreach (Guid collection in DeviceCollections.Resolve(_Device.ID, CacheBehavior.Default))
			{
				// Gathers the IDs as for packages, using its own prefix value for the collection
				// identities.
				identities.Add(string.Intern(d.be("", 58166) + collection.ToString()));
			}

			return base.GetEffectiveDeployments(request.Session as EnvironmentContext, identities.ToArray(), CacheBehavior.Fresh);
		}
	}
}
