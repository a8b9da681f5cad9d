/*
 * Dynamic device collection that adds a Script, sent and read as a RestProperty, to
 * DeviceCollection.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeviceCollectionDynamic")]
	public class DeviceCollectionDynamic : DeviceCollection
	{
		[RestProperty]
		public Script Script { get; set; }

		public DeviceCollectionDynamic() { }

		public DeviceCollectionDynamic(Guid id) : base(id) { }
	}
}
