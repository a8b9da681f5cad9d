using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing query information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class QuerySort
	{
		private QuerySort()
		{
		}

		/// <summary>
		/// Gets or sets the name of the property to compare.
		/// </summary>
		[JsonProperty]
		public string Property { get; set; }

		/// <summary>
		/// Gets or sets the direction to sort results.
		/// </summary>
		[JsonProperty]
		public QuerySortDirection Direction { get; set; }

		/// <summary>
		/// Initializes a new instance of this class with the specified arguments.
		/// </summary>
		public QuerySort(string property, QuerySortDirection direction)
		{
			Property = property;
			Direction = direction;
		}
	}
}
