namespace Galdezo.Server.BLL.Properties
{
	/// <summary>
	/// The business layer's text resources: the access actions its entity sets check, and the texts of its
	/// error messages and parameter names.
	/// </summary>
	internal static class Resources
	{
		// Access actions
		internal const string ACTION_READ = "read";
		internal const string Read = "read";
		internal const string List = "list";
		internal const string Create = "create";
		internal const string Modify = "modify";
		internal const string Delete = "delete";
		internal const string ReadPackage = "read";
		internal const string LoadEntity = "read";
		internal const string AddEntity = "add";
		internal const string RemoveEntity = "remove";
		internal const string AssignPackageToAssets = "assign";
		internal const string ImpactPackageContent = "content";
		internal const string Access_cc_Api_cc_Messages = "api.messages";

		// Parameter names
		internal const string EntityParent = "parent";
		internal const string ParentID = "parentId";
		internal const string TermType = "type";
		internal const string TermCollection = "collection";

		// Messages
		internal const string ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION = "The entity cannot be changed this way.";
		internal const string CannotSpecifiedParent = "A parent cannot be specified here.";
		internal const string CantClashWithExistingIDOrName = "An entry with this id or name exists already.";
		internal const string ErrorActionSetInvalidFrequency = "The frequency is not valid for action sets of type {0}.";
		internal const string ErrorActionSetReferenced = "The action set is referenced and cannot be removed.";
		internal const string ErrorCannotCreateHierarchy = "A hierarchy cannot be created here.";
		internal const string GenericArgumentMustBeAtLeastMessage = "The entity must be a message.";
		internal const string MessageDeletioonRestriction = "The message cannot be deleted.";
		internal const string MessageDuplicateDefinition = "The message exists already.";
		internal const string ParentIDMustBeEmptyForNewLocationFilter = "The parent id must be empty for a new location filter.";
		internal const string PolicyConvertMessage = "The policy cannot be converted to type {0}.";
		internal const string PolicyDuplicateMessage = "A policy with this name exists already.";
		internal const string PolicyGenerateFailure = "The policy could not be generated.";
		internal const string ServerDuplicateMessage = "A server with this name exists already.";
		internal const string ServerParentMessage = "A server cannot be created in the system.";
		internal const string SyncConnector = "Synchronize ";
		internal const string TaskConnectorDisabled = "The connector is disabled.";
		internal const string TaskErrorConnectorNotFound = "The connector was not found.";
		internal const string TaskErrorZoneNotFound = "The zone was not found.";
		internal const string Type_cc__2_EntryIsNotQuestionMessage = "The entry is not a question.";
	}
}
