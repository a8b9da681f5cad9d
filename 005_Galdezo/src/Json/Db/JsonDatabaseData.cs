/*
 * Serialized root of a database: an int version under "v" and the collection records under "c",
 * both required, with the list starting empty.
 */
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Json.Db
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	internal sealed class JsonDatabaseData
	{
		[JsonProperty(Name = "v", Required = true)]
		internal int version;

		[JsonProperty(Name = "c", Required = true)]
		internal List<JsonCollectionData> collections = new List<JsonCollectionData>();

		public JsonDatabaseData()
		{
		}
	}
}
