/*
 * Represents one user record as a data object keyed by a Guid, holding a parent Guid, username,
 * password bytes, display name, mail and a reset-password flag. As with Team, the parameterless
 * constructor creates a New record with a fresh sequential Guid, and the Guid constructor uses the
 * given id in ReadOnly state.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public class User : DataObject<Guid>
	{
		private global::System.Guid parent;
		private string username;
		/// <summary>
		/// Stored as raw bytes; the property returns and keeps this same array reference, so
		/// callers share it.
		/// </summary>
		private byte[] password;
		private string displayName;
		private string mail;
		private bool resetPassword;
		public global::System.Guid Parent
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

		public string Username
		{
			get
			{
				return this.username;
			}
			set
			{
				this.username = value;
			}
		}

		public byte[] Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}

		public string DisplayName
		{
			get
			{
				return this.displayName;
			}
			set
			{
				this.displayName = value;
			}
		}

		public string Mail
		{
			get
			{
				return this.mail;
			}
			set
			{
				this.mail = value;
			}
		}

		/// <summary>
		/// Virtual, unlike the other properties, so a subclass can override it.
		/// </summary>
		public virtual bool ResetPassword
		{
			get
			{
				return this.resetPassword;
			}
			set
			{
				this.resetPassword = value;
			}
		}

		public User()
			: base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}

		public User(global::System.Guid id)
			: base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
