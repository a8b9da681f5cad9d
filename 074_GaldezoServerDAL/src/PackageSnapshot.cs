/*
 * Holds one package snapshot's fields as a data object keyed by a Guid, with plain get/set
 * properties over private fields. The constructor chosen sets the starting state and id passed to
 * the base class: a fresh object or one for an existing id.
 */
using Galdezo.DAL;
using System;

namespace Galdezo.Server.DAL
{
	public class PackageSnapshot : DataObject<Guid>
	{
		private Guid _Parent;
		private String _Name;
		private byte _Type;
		private String _CreatedBy;
		private DateTime _CreatedAt;
		private String _ModifiedBy;
		/// <summary>
		/// Nullable, unlike CreatedAt, so a snapshot can hold no modification time.
		/// </summary>
		private DateTime? _ModifiedAt;
		private int _Version;
		private Boolean _PendingChanges;
		private String _Description;
		public Guid Parent
		{
			get { return _Parent; }
			set { _Parent = value; }
		}
		public String Name
		{
			get { return _Name; }
			set { _Name = value; }
		}
		public byte Type
		{
			get { return _Type; }
			set { _Type = value; }
		}
		public String CreatedBy
		{
			get { return _CreatedBy; }
			set { _CreatedBy = value; }
		}
		public DateTime CreatedAt
		{
			get { return _CreatedAt; }
			set { _CreatedAt = value; }
		}
		public String ModifiedBy
		{
			get { return _ModifiedBy; }
			set { _ModifiedBy = value; }
		}
		public DateTime? ModifiedAt
		{
			get { return _ModifiedAt; }
			set { _ModifiedAt = value; }
		}
		public int Version
		{
			get { return _Version; }
			set { _Version = value; }
		}
		public Boolean PendingChanges
		{
			get { return _PendingChanges; }
			set { _PendingChanges = value; }
		}
		public String Description
		{
			get { return _Description; }
			set { _Description = value; }
		}
		
		/// <summary>
		/// Starts the object in the New state with an id from SequentialGuid.NewGuid().
		/// </summary>
		public PackageSnapshot() : base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}
		
		/// <summary>
		/// Takes the caller's id and starts in the ReadOnly state instead of New.
		/// </summary>
		public PackageSnapshot(Guid id) : base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
