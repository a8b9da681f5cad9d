namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Texts of the errors that the REST operations on connectors answer with. Their resource is not in the tree: each hands on its key.
	/// </summary>
	internal static class Errors
	{
		internal const string RestEntityType = nameof(RestEntityType);
		internal const string RestConnectorSyncNoSupport = nameof(RestConnectorSyncNoSupport);
		internal const string RestConnectorPullNoSupport = nameof(RestConnectorPullNoSupport);
		internal const string RestConnectorDuplicate = nameof(RestConnectorDuplicate);
	}
}
