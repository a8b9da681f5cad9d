/*
 * Plain REST resource shapes for remote-control data: a RemoteControlInfo holds devices, each
 * carrying its name, addresses, FQDN and an optional user session, with setters internal to this
 * assembly.
 */
using System;
using System.Collections.Generic;

using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class DeviceRemoteControl
	{
		[RestProperty]
		public Guid ID { get; internal set; }
		[RestProperty]
		public String Name { get; internal set; }
		[RestProperty]
		public String[] IP { get; internal set; }
		[RestProperty]
		public String FQDN { get; internal set; }
		[RestProperty]
		public UserRemoteControl User { get; internal set; }
	}

	[RestResource]
	public class UserRemoteControl
	{
		[RestProperty]
		public Int32 SessionID { get; internal set; }
		[RestProperty]
		public String UserName { get; internal set; }
	}

	[RestResource]
	public class RemoteControlInfo
	{
		/// <summary>
		/// The list is created once and has no setter, so devices are added to it rather than
		/// replacing it.
		/// </summary>
		[RestProperty]
		public List<DeviceRemoteControl> Devices { get; } = new List<DeviceRemoteControl>();
	}
}
