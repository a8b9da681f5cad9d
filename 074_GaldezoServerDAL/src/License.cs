/*
 * Holds one license record as a data object keyed by a Guid. Every property reads and writes its
 * backing field with no checks, so any value is accepted as given, including null strings or a
 * zero Count. A new record gets a fresh sequential Guid and the New state, while one built from an
 * existing id starts Writable.
 */
using System;

using Galdezo.DAL;


namespace Galdezo.Server.DAL
{
	public class License : Galdezo.DAL.DataObject<global::System.Guid>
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
		public byte Type
		{
			get { return _type; }
			set { _type = value; }
		}
		public byte Unit
		{
			get { return _unit; }
			set { _unit = value; }
		}
		public int Count
		{
			get { return _count; }
			set { _count = value; }
		}
		public string Cost
		{
			get { return _cost; }
			set { _cost = value; }
		}
		public bool Enforce
		{
			get { return _enforce; }
			set { _enforce = value; }
		}
		public string LicenseKey
		{
			get { return _licenseKey; }
			set { _licenseKey = value; }
		}
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		/// <summary>
		/// Creates a record in the New state whose id is generated here, not supplied by the
		/// caller.
		/// </summary>
		public License() : base(Galdezo.DAL.DataObjectState.New, Galdezo.DAL.SequentialGuid.NewGuid()) { }

		public License(global::System.Guid id) : base(Galdezo.DAL.DataObjectState.Writable, id) { }

		private global::System.Guid _parent;
		private string _name;
		private byte _type;
		private byte _unit;
		/// <summary>
		/// Count is a signed int, so negative values are stored as given.
		/// </summary>
		private int _count;
		private string _cost;
		private bool _enforce;
		private string _licenseKey;
		private string _description;
	}
}
