using System;
using System.Collections.Generic;

namespace Galdezo.Json.Db
{
	/// <summary>
	/// An index that keys documents by the hash of its fields; when unique, no two documents may
	/// hold the same values in those fields.
	/// </summary>
	public sealed class JsonCollectionIndexHash : JsonCollectionIndex
	{
		internal JsonCollectionIndexHash(string name, bool unique, string[] fields)
			: base(name, unique, fields)
		{
		}

		public override JsonCollectionIndexType Type
		{
			get { return JsonCollectionIndexType.Hash; }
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
			if (!this.unique || txa.Document == null)
			{
				return true;
			}

			int hashCode = txa.GetHashCode(this.fields);
			foreach (var entry in entries)
			{
				if (!txa.ID.Equals(entry.Key) && entry.Value.GetHashCode(this.fields) == hashCode && txa.Compare(this.fields, entry.Value))
				{
					return false;
				}
			}

			return true;
		}
	}
}
