/*
 * Static device collection that adds no members to DeviceCollection, only constructors forwarding
 * to the base.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeviceCollectionStatic")]
	public class DeviceCollectionStatic : DeviceCollection
	{
		public DeviceCollectionStatic() { }

		public DeviceCollectionStatic(Guid id) : base(id) { }
	}
}
