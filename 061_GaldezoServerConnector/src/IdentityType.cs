using System;

namespace Galdezo.Server.Connector
{
	[Flags]
	public enum IdentityType
	{
		Unknown = 0,
		User = 1,
		Group = 2,
		Device = 4,
		DeviceCollection = 8,
		/// <summary>
		/// Context is 16. Members combine, for example User | Group = 3.
		/// </summary>
		Context = 0x10
	}
}
