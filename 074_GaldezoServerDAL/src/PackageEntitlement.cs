/*
 * Holds one package entitlement as a data object keyed by a string rather than a Guid, with
 * pass-through properties and no validation.
 */
using System;

using Galdezo.DAL;


namespace Galdezo.Server.DAL
{
	public class PackageEntitlement : Galdezo.DAL.DataObject<string>
	{
		public global::System.Guid Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}
		public byte Publish
		{
			get { return _publish; }
			set { _publish = value; }
		}
		public byte Stage
		{
			get { return _stage; }
			set { _stage = value; }
		}
		public bool Managed
		{
			get { return _managed; }
			set { _managed = value; }
		}
		public bool Approver
		{
			get { return _approver; }
			set { _approver = value; }
		}
		public bool Desktop
		{
			get { return _desktop; }
			set { _desktop = value; }
		}
		public bool StartMenu
		{
			get { return _startMenu; }
			set { _startMenu = value; }
		}
		public bool Taskbar
		{
			get { return _taskbar; }
			set { _taskbar = value; }
		}
		public string Events
		{
			get { return _events; }
			set { _events = value; }
		}

		/// <summary>
		/// No id is generated here, so a new entitlement reaches the base with a null id and the
		/// New state.
		/// </summary>
		public PackageEntitlement() : base(Galdezo.DAL.DataObjectState.New, null) { }

		/// <summary>
		/// Wraps an existing string id in the Writable state.
		/// </summary>
		public PackageEntitlement(string id) : base(Galdezo.DAL.DataObjectState.Writable, id) { }

		private global::System.Guid _parent;
		private byte _publish;
		private byte _stage;
		private bool _managed;
		private bool _approver;
		private bool _desktop;
		private bool _startMenu;
		private bool _taskbar;
		/// <summary>
		/// Events is held as one string, and no structure inside it is checked here.
		/// </summary>
		private string _events;
	}
}
