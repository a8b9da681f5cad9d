using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
	/// <summary>
	/// Base class for syntax tree nodes returning some kind of collection.
	/// </summary>
	public abstract class RestCollectionNode : RestNode
	{
		/// <summary>
		/// type of property list elements.
		/// </summary>
		public abstract RestType ItemType { get; }
	}
}
