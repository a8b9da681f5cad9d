/*
 * Holds what a satellite registration returns: the server and zone Guids plus the secret bytes,
 * all with protected setters so callers can only read them.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	[RestResource(Name = "Galdezo.Server.BLL.ServerRegistrationResult", Type = RestResourceType.Complex)]
	public class ServerRegistrationResult
	{
		[RestProperty()]
		public Guid ServerID {
			get;
			protected set;
		}
		[RestProperty()]
		public Guid ZoneID {
			get;
			protected set;
		}
		[RestProperty()]
		public Byte[] Secret {
			get;
			protected set;
		}
		public ServerRegistrationResult()
			: base()
		{
		}
	}
}
