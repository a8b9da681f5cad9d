/*
 * Exposes a device session's ID, remote IP, user name and language as read-only REST properties,
 * copied once at construction.
 */
using System;
using System.Net;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {

	[RestResource]
	public class EnvironmentSession
	{
		[RestProperty]
		public Int32 ID { get; }

		[RestProperty]
		public IPAddress IP { get; }

		[RestProperty]
		public string UserName { get; }

		[RestProperty]
		public string Language { get; }

		internal EnvironmentSession( DeviceSession session ) {
			ID = session.SessionID;
			// Null or empty RemoteIP gives a null IP; a malformed address makes IPAddress.Parse
			// throw.
			IP = !string.IsNullOrEmpty( session.RemoteIP ) ? IPAddress.Parse( session.RemoteIP ) : null;
			UserName = session.UserName;
			Language = session.Language;
		} // EnvironmentSession
	} // class
} // namespace
