namespace Galdezo.Server.BLL.Properties
{
	/// <summary>
	/// The business layer's text resources: the access actions its entity sets check, and the texts of its
	/// error messages and parameter names.
	/// Their resource is not in the tree: each hands on its key.
	/// </summary>
	internal static class Resources
	{
		// Access actions
		internal const string ACTION_READ = nameof(ACTION_READ);
		internal const string Read = nameof(Read);
		internal const string List = nameof(List);
		internal const string Create = nameof(Create);
		internal const string Modify = nameof(Modify);
		internal const string Delete = nameof(Delete);
		internal const string ReadPackage = nameof(ReadPackage);
		internal const string LoadEntity = nameof(LoadEntity);
		internal const string AddEntity = nameof(AddEntity);
		internal const string RemoveEntity = nameof(RemoveEntity);
		internal const string AssignPackageToAssets = nameof(AssignPackageToAssets);
		internal const string ImpactPackageContent = nameof(ImpactPackageContent);
		internal const string Access_cc_Api_cc_Messages = nameof(Access_cc_Api_cc_Messages);

		// Parameter names
		internal const string EntityParent = nameof(EntityParent);
		internal const string ParentID = nameof(ParentID);
		internal const string TermType = nameof(TermType);
		internal const string TermCollection = nameof(TermCollection);

		// Messages
		internal const string ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION = nameof(ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION);
		internal const string CannotSpecifiedParent = nameof(CannotSpecifiedParent);
		internal const string CantClashWithExistingIDOrName = nameof(CantClashWithExistingIDOrName);
		internal const string ErrorActionSetInvalidFrequency = nameof(ErrorActionSetInvalidFrequency);
		internal const string ErrorActionSetReferenced = nameof(ErrorActionSetReferenced);
		internal const string ErrorCannotCreateHierarchy = nameof(ErrorCannotCreateHierarchy);
		internal const string GenericArgumentMustBeAtLeastMessage = nameof(GenericArgumentMustBeAtLeastMessage);
		internal const string MessageDeletioonRestriction = nameof(MessageDeletioonRestriction);
		internal const string MessageDuplicateDefinition = nameof(MessageDuplicateDefinition);
		internal const string ParentIDMustBeEmptyForNewLocationFilter = nameof(ParentIDMustBeEmptyForNewLocationFilter);
		internal const string PolicyConvertMessage = nameof(PolicyConvertMessage);
		internal const string PolicyDuplicateMessage = nameof(PolicyDuplicateMessage);
		internal const string PolicyGenerateFailure = nameof(PolicyGenerateFailure);
		internal const string ServerDuplicateMessage = nameof(ServerDuplicateMessage);
		internal const string ServerParentMessage = nameof(ServerParentMessage);
		internal const string SyncConnector = nameof(SyncConnector);
		internal const string TaskConnectorDisabled = nameof(TaskConnectorDisabled);
		internal const string TaskErrorConnectorNotFound = nameof(TaskErrorConnectorNotFound);
		internal const string TaskErrorZoneNotFound = nameof(TaskErrorZoneNotFound);
		internal const string Type_cc__2_EntryIsNotQuestionMessage = nameof(Type_cc__2_EntryIsNotQuestionMessage);
	}
}
