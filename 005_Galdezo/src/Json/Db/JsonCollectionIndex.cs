/*
 * Defines the index contract a collection store relies on: CheckTransaction before an action is
 * accepted and Apply when it is committed. Create picks the implementation from the index type and
 * returns null for any other type. The unique index keeps no state: its Apply does nothing, and
 * each check scans the entries it is given.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Json.Db
{
	public abstract class JsonCollectionIndex
	{
		protected string name;
		protected bool unique;
		protected string[] fields;

		public bool Unique
		{
			get
			{
				return this.unique;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public string[] Fields
		{
			get
			{
				return this.fields;
			}
		}

		public abstract JsonCollectionIndexType Type
		{
			get;
		}

		internal JsonCollectionIndex(string name, bool unique, params string[] fields)
		{
			this.name = name;
			this.unique = unique;
			this.fields = fields;
		}

		/// <summary>
		/// For the Unique type the unique argument is not used, because that index is always
		/// unique.
		/// </summary>
		public static JsonCollectionIndex Create(string name, bool unique, JsonCollectionIndexType type, params string[] fields)
		{
			if (type == JsonCollectionIndexType.Unique)
			{
				return new JsonCollectionIndexUnique(name, fields);
			}

			if (type == JsonCollectionIndexType.Hash)
			{
				return new JsonCollectionIndexHash(name, unique, fields);
			}

			return null;
		}

		internal abstract IEnumerable<JsonDataObject> SelectDocuments(JsonQuery query);
		internal abstract void Apply(JsonTransactionAction txa);
		internal abstract bool CheckTransaction(Dictionary<Guid, JsonDataObject> entries, JsonTransactionAction txa);
	}

	public sealed class JsonCollectionIndexUnique : JsonCollectionIndex
	{
		
		internal JsonCollectionIndexUnique(string name, string[] fields)
			: base(name, unique: true, fields)
		{
		}

		internal override IEnumerable<JsonDataObject> SelectDocuments(JsonQuery query)
		{
			return query.Filter(null);
		}

		internal override void Apply(JsonTransactionAction txa)
		{
		}

		internal override bool CheckTransaction(Dictionary<Guid, JsonDataObject> entries, JsonTransactionAction txa)
		{
			if (!this.unique)
			{
				return true;
			}

			// Hash codes over the indexed fields are a cheap first test and Compare confirms real
			// equality. An entry with the action's own ID is skipped, so an update does not
			// collide with the version it replaces. Each check is linear in the number of entries.
			int hashCode = txa.GetHashCode(this.fields);
			foreach (var entry in entries)
			{
				int entryHashCode = entry.Value.GetHashCode(this.fields);
				if (hashCode == entryHashCode)
				{
					if (!txa.ID.Equals(entry.Key) && txa.Compare(this.fields, entry.Value))
					{
						return false;
					}
				}
			}

			return true;
		}

		public override JsonCollectionIndexType Type
		{
			get { return JsonCollectionIndexType.Unique; }
		}
	}
}
