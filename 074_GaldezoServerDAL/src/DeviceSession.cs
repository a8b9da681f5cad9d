/*
 * Holds a session record as a data object keyed by a Guid, with plain get/set properties and no
 * checks. The constructor used decides the base state: New with a generated key, or ReadOnly with
 * a given one.
 */
using Galdezo.DAL;
using System;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
	public class DeviceSession : DataObject<Guid>
	{
		private Guid parent;
		private Guid session;
		private int sessionId;
		private string userName;
		private string remoteIP;
		private string language;
		/// <summary>
		/// Nullable, so a record can lack a parent session, unlike Parent, which is always a Guid.
		/// </summary>
		private Guid? parentSession;

		public Guid Parent
		{
			get
			{
				return this.parent;
			}
			set
			{
				this.parent = value;
			}
		}

		public Guid Session
		{
			get
			{
				return this.session;
			}
			set
			{
				this.session = value;
			}
		}

		public int SessionID
		{
			get
			{
				return this.sessionId;
			}
			set
			{
				this.sessionId = value;
			}
		}

		public string UserName
		{
			get
			{
				return this.userName;
			}
			set
			{
				this.userName = value;
			}
		}

		public string RemoteIP
		{
			get
			{
				return this.remoteIP;
			}
			set
			{
				this.remoteIP = value;
			}
		}

		public string Language
		{
			get
			{
				return this.language;
			}
			set
			{
				this.language = value;
			}
		}

		public Guid? ParentSession
		{
			get
			{
				return this.parentSession;
			}
			set
			{
				this.parentSession = value;
			}
		}

		/// <summary>
		/// Starts in state New with a freshly generated sequential Guid as its key.
		/// </summary>
		public DeviceSession()
			: base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}

		/// <summary>
		/// Starts in state ReadOnly for the given key; every field stays at its default until set.
		/// </summary>
		public DeviceSession(Guid id)
			: base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
