namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Kind of a filter collection row: a named list, or the filters of one entity (its parent).
	/// The numbers index the classes FilterCollections creates.
	/// </summary>
	public enum FilterCollectionType : byte
	{
		List = 0,
		Entity = 1
	}
}
