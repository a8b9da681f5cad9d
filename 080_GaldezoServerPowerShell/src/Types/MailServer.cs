/*
 * Read-only wrapper over an API mail server, keyed by Guid, exposing its connection and sender
 * settings; GetServer returns the raw object.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class MailServer : Entity<Guid>
	{
		private readonly API.MailServer _MailServer;

		public string Name
		{
			get { return _MailServer.Name; }
		}

		public bool Enabled
		{
			get { return _MailServer.Enabled; }
		}

		public string From
		{
			get { return _MailServer.From; }
		}

		public bool Secure
		{
			get { return _MailServer.Secure; }
		}

		public int Port
		{
			get { return _MailServer.Port; }
		}

		public int Priority
		{
			get { return _MailServer.Priority; }
		}

		public string Server
		{
			get { return _MailServer.Server; }
		}

		public string UserName
		{
			// Exposed as UserName although the API property is Username.
			get { return _MailServer.Username; }
		}

		public string Description
		{
			get { return _MailServer.Description; }
		}

		internal MailServer(API.MailServer mailServer) : base(mailServer.ID)
		{
			_MailServer = mailServer;
		}

		/// <summary>
		/// Entity.GetID has no MailServer case and returns null for this wrapper, so this is the
		/// accessor for the API object.
		/// </summary>
		internal API.MailServer GetServer()
		{
			return _MailServer;
		}
	}
}
