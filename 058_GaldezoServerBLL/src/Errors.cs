namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Texts of the errors that the REST operations on connectors answer with.
	/// </summary>
	internal static class Errors
	{
		internal const string RestEntityType = "The entity is not of a supported type.";
		internal const string RestConnectorSyncNoSupport = "The connector does not support synchronization.";
		internal const string RestConnectorPullNoSupport = "The connector does not support this direction.";
		internal const string RestConnectorDuplicate = "A connector with this name exists already.";
	}
}
