/*
 * Describes one update record as a Guid-keyed data object: its parent, name, type, version and
 * branch, state flags, release and modification times, and payload details such as size, hash and
 * download URL. No code here reads or writes storage. The constructors only choose the starting
 * state and identifier handed to the DataObject base: a new record gets a fresh sequential Guid
 * and the New state, while one built from an existing id is ReadOnly.
 */
using System;
using Galdezo.DAL;
using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
	/// <summary>
	///  Accessors
	/// </summary>
	public class SystemUpdate : DataObject<Guid>
	{
		// Fields
		private Guid _parent;
		private String _name;
		private Byte _type;
		/// <summary>
		/// Nullable, so a record can carry no content identifier at all, which no Guid value could
		/// express.
		/// </summary>
		private Guid? _content;
		/// <summary>
		/// Enabled, Archived and Superseded are independent flags; nothing in this class keeps them
		/// consistent with each other.
		/// </summary>
		private Boolean _enabled;
		private Boolean _archived;
		private Boolean _superseded;
		private String _version;
		private DateTime _releasedAt;
		/// <summary>
		/// Nullable, unlike ReleasedAt, so a record may have no modification time.
		/// </summary>
		private DateTime? _modifiedAt;
		private String _branch;
		private String _minimum;
		private Int64 _size;
		/// <summary>
		/// The array reference is stored and returned as given, so the caller and this object share
		/// the same bytes.
		/// </summary>
		private Byte[] _hash;
		private String _url;
		private String _data;
		private String _description;
		private String _infoUrl;

		// Accessors
		public Guid Parent
		{
			get { return this._parent; }
			set { this._parent = value; }
		}
		public String Name
		{
			get { return this._name; }
			set { this._name = value; }
		}
		public Byte Type
		{
			get { return this._type; }
			set { this._type = value; }
		}
		public Guid? Content
		{
			get { return this._content; }
			set { this._content = value; }
		}
		public Boolean Enabled
		{
			get { return this._enabled; }
			set { this._enabled = value; }
		}
		public Boolean Archived
		{
			get { return this._archived; }
			set { this._archived = value; }
		}
		public Boolean Superseded
		{
			get { return this._superseded; }
			set { this._superseded = value; }
		}
		public String Version
		{
			get { return this._version; }
			set { this._version = value; }
		}
		public DateTime ReleasedAt
		{
			get { return this._releasedAt; }
			set { this._releasedAt = value; }
		}
		public DateTime? ModifiedAt
		{
			get { return this._modifiedAt; }
			set { this._modifiedAt = value; }
		}
		public String Branch
		{
			get { return this._branch; }
			set { this._branch = value; }
		}
		public String Minimum
		{
			get { return this._minimum; }
			set { this._minimum = value; }
		}
		public Int64 Size
		{
			get { return this._size; }
			set { this._size = value; }
		}
		public Byte[] Hash
		{
			get { return this._hash; }
			set { this._hash = value; }
		}
		public String Url
		{
			get { return this._url; }
			set { this._url = value; }
		}
		public String Data
		{
			get { return this._data; }
			set { this._data = value; }
		}
		public String Description
		{
			get { return this._description; }
			set { this._description = value; }
		}
		public String InfoUrl
		{
			get { return this._infoUrl; }
			set { this._infoUrl = value; }
		}

		// Constructors, Create
		public SystemUpdate() : base(DataObjectState.New, SequentialGuid.NewGuid())
		{ }

		// Constructors, Sync
		public SystemUpdate(Guid id) : base(DataObjectState.ReadOnly, id)
		{ }
	}
}
