/*
 * Describes one package record as a data object keyed by a Guid. Each property simply stores and
 * returns its own field, so fields left unset keep the C# defaults: null strings, false flags and
 * zero Priority. New packages receive a sequential Guid and the New state, while building one from
 * an id gives the Writable state instead.
 */
using System;

using Galdezo.DAL;


namespace Galdezo.Server.DAL
{
	public class Package : Galdezo.DAL.DataObject<global::System.Guid>
	{
		public global::System.Guid Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}
		public global::System.Guid? Icon
		{
			get { return _icon; }
			set { _icon = value; }
		}
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}
		public DateTime CreatedAt
		{
			get { return _createdAt; }
			set { _createdAt = value; }
		}
		public bool Web
		{
			get { return _web; }
			set { _web = value; }
		}
		public bool Offline
		{
			get { return _offline; }
			set { _offline = value; }
		}
		public string Excerpt
		{
			get { return _excerpt; }
			set { _excerpt = value; }
		}
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		public string Notes
		{
			get { return _notes; }
			set { _notes = value; }
		}
		public string Website
		{
			get { return _website; }
			set { _website = value; }
		}
		public int Priority
		{
			get { return _priority; }
			set { _priority = value; }
		}
		public bool AutoLaunchable
		{
			get { return _autoLaunchable; }
			set { _autoLaunchable = value; }
		}
		public bool Featured
		{
			get { return _featured; }
			set { _featured = value; }
		}
		public string Metadata
		{
			get { return _metadata; }
			set { _metadata = value; }
		}
		public DateTime? DeletedAt
		{
			get { return _deletedAt; }
			set { _deletedAt = value; }
		}
		public string DeletedBy
		{
			get { return _deletedBy; }
			set { _deletedBy = value; }
		}

		public Package() : base(Galdezo.DAL.DataObjectState.New, Galdezo.DAL.SequentialGuid.NewGuid()) { }

		public Package(global::System.Guid id) : base(Galdezo.DAL.DataObjectState.Writable, id) { }

		private global::System.Guid _parent;
		/// <summary>
		/// Icon is a nullable Guid, so a package may have no icon at all. Parent, by contrast,
		/// cannot be null and reads Guid.Empty until set.
		/// </summary>
		private global::System.Guid? _icon;
		private string _name;
		private string _type;
		private bool _enabled;
		private string _displayName;
		/// <summary>
		/// CreatedAt is not nullable, so a package built without setting it reports
		/// DateTime.MinValue.
		/// </summary>
		private DateTime _createdAt;
		private bool _web;
		private bool _offline;
		private string _excerpt;
		private string _description;
		private string _notes;
		private string _website;
		private int _priority;
		private bool _autoLaunchable;
		private bool _featured;
		/// <summary>
		/// Metadata is a free string, and no format is checked here.
		/// </summary>
		private string _metadata;
		/// <summary>
		/// DeletedAt is nullable and stays null until set. It is stored independently of DeletedBy,
		/// so nothing here keeps the two in step.
		/// </summary>
		private DateTime? _deletedAt;
		private string _deletedBy;
	}
}
