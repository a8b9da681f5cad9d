/*
 * Holds the settings for one mail server as a data object keyed by a Guid, with plain get and set
 * pairs over private fields and no validation. The parameterless constructor builds a New object
 * with a fresh sequential Guid. The Guid constructor wraps an id that already exists and marks it
 * Writable.
 */
using System;

using Galdezo.DAL;


namespace Galdezo.Server.DAL
{
	public class MailServer : Galdezo.DAL.DataObject<global::System.Guid>
	{
		public global::System.Guid Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}
		public int Priority
		{
			get { return _priority; }
			set { _priority = value; }
		}
		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}
		public ushort Port
		{
			get { return _port; }
			set { _port = value; }
		}
		public bool Secure
		{
			get { return _secure; }
			set { _secure = value; }
		}
		public string Username
		{
			get { return _username; }
			set { _username = value; }
		}
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}
		public string From
		{
			get { return _from; }
			set { _from = value; }
		}
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		public MailServer() : base(Galdezo.DAL.DataObjectState.New, Galdezo.DAL.SequentialGuid.NewGuid()) { }

		public MailServer(global::System.Guid id) : base(Galdezo.DAL.DataObjectState.Writable, id) { }

		private global::System.Guid _parent;
		private string _name;
		/// <summary>
		/// Enabled and Secure both read false on a new object until they are set.
		/// </summary>
		private bool _enabled;
		private int _priority;
		private string _server;
		/// <summary>
		/// A ushort limits Port to 0 through 65535, and it reads 0 until set.
		/// </summary>
		private ushort _port;
		private bool _secure;
		private string _username;
		private string _password;
		private string _from;
		private string _description;
	}
}
