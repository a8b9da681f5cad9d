/*
 * Tracks a state and an optional baseline snapshot for data objects so that property-level changes
 * can be detected. Clone, Instance, InstanceSelf and Commit use shallow MemberwiseClone copies.
 * They set up either a detached copy or a writable object paired with its baseline. Changed
 * compares public properties by reflection against that baseline or against a given target.
 * DataObjectVersioned adds a version used for ordering, and DataObject<TID> adds an identifier.
 */
#pragma warning disable RCS1090 // Add call to 'ConfigureAwait' (or vice versa).
#pragma warning disable RCS1046 // Asynchronous method name should end with 'Async'.

#pragma warning disable S4220 // Events should have proper arguments
#pragma warning disable S3237 // "value" contextual keyword should be used

using Galdezo.Cache;
using Galdezo.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Galdezo.DAL
{
	public abstract class DataObject<TID> : DataObjectVersioned
	{
		private TID id;

		public TID ID
		{
			get => id;
			set => id = value;
		}

		protected DataObject(DataObjectState state, TID id) : base(state) => ID = id;
	}

	////

	public abstract class DataObjectVersioned : DataObject, IComparable
	{
		private UInt64 version;

		public UInt64 ObjectVersion
		{
			get => version;
			set => version = value;
		}

		protected DataObjectVersioned(DataObjectState state) : base(state) { }

		////

		public Int32 CompareTo(Object obj) => CompareTo(obj as DataObjectVersioned);

		public Int32 CompareTo(DataObjectVersioned obj)
		{
			// A null argument, or a non-versioned object passed through CompareTo(Object), gives
			// -1. Otherwise versions compare numerically, so comparing 3 with 5 gives a negative
			// result.
			if (obj == null) return -1;
			return ObjectVersion.CompareTo(obj.ObjectVersion);
		}
	}

	////

	public abstract class DataObject
	{
		private DataObject original;
		private DataObjectState objectState;

		public DataObjectState ObjectState { get => objectState; private set => objectState = value; }

		protected DataObject(DataObjectState state)
		{
			ObjectState = state;
		}

		////

		public T Clone<T>(DataObjectState state = DataObjectState.ReadOnly) where T : DataObject
		{
			var item = MemberwiseClone() as T;
			// The copy starts without a baseline, so its Changed() stays empty until Commit or
			// RelateTo sets one.
			item.original = null;
			item.ObjectState = state;
			return item;
		}

		public T RelateTo<T>(T target) where T : DataObject
		{
			original = target;
			return this as T;
		}

		public T Instance<T>() where T : DataObject
		{
			var item = MemberwiseClone() as T;
			// The copy is writable and keeps this object as its baseline, so edits made to the
			// copy show up in Changed().
			item.original = this;
			item.ObjectState = DataObjectState.Writable;
			return item;
		}

		public T Instance<T>(CacheAccess access) where T : DataObject
			=> (access == CacheAccess.Read) ? this as T : Instance<T>();

		////

		public T InstanceSelf<T>(CacheAccess access) where T : DataObject
		{
			// Read access reuses this object as read-only without taking a snapshot; any other
			// access snapshots the current values first.
			if (access == CacheAccess.Read)
			{
				ObjectState = DataObjectState.ReadOnly;
				return this as T;
			}
			original = MemberwiseClone() as DataObject;
			ObjectState = DataObjectState.Writable;
			return this as T;
		}

		////

		public void Commit()
		{
			// Takes the current values as the new baseline. Reference-typed fields are shared with
			// the snapshot, so an in-place change to such an object is not reported by Changed.
			original = MemberwiseClone() as DataObject;
			ObjectState = DataObjectState.Writable;
		}

		////

		private static readonly ICollection<String> noChanges = new String[0];

		////

		public ICollection<String> Changed() => Changed(original, noChanges);

		public ICollection<String> Changed(ICollection<String> ignore) => Changed(original, ignore);

		public ICollection<String> Changed(params String[] ignore) => Changed(original, (ICollection<String>)ignore);

		public ICollection<String> Changed(DataObject target, params String[] ignore) => Changed(target, (ICollection<String>)ignore);

		public ICollection<String> Changed(DataObject target, ICollection<String> ignore)
		{
			// A null target, or a comparison with itself, returns the shared empty collection. It
			// is an array, so it rejects additions.
			if ((target == null) || (target == this)) return noChanges;

			var result = new HashSet<String>(StringComparer.Ordinal);
			var ignoring = new HashSet<String>(ignore, StringComparer.OrdinalIgnoreCase);

			foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				var getter = property.GetGetMethod();
				if (getter == null) continue;
				// Only public, readable, non-virtual properties are compared, and names in ignore
				// match case-insensitively.
				if (getter.IsVirtual) continue;
				if (ignoring.Contains(property.Name)) continue;
				if (property.Name.Equals(v4L8N4F19.v1E73K0nt06pV(55, 38404))) continue;

				var valueCurrent = property.GetValue(this, null);
				var valueTarget = property.GetValue(target, null);
				if ((valueCurrent == null) || (valueTarget == null))
				{
					if (valueCurrent != valueTarget) result.Add(property.Name);
				}
				else if (property.PropertyType == typeof(Byte[]))
				{
					var c = valueCurrent as Byte[];
					var t = valueTarget as Byte[];
					if (c.Length != t.Length)
					{
						result.Add(property.Name);
					}
					else
						for (Int32 i = 0; i < c.Length; i++)
						{
							if (c[i] != t[i])
							{
								result.Add(property.Name);
								break;
							}
						}
				}
				else if (!valueCurrent.Equals(valueTarget))
				{
					result.Add(property.Name);
				}
			}
			return result;
		}
	}
}
