namespace Galdezo.Server.IdentityProvider.Abstract
{
	/// <summary>
	/// The error codes the identity providers answer with, spelled as the REST layer spells its own
	/// (resource-notfound, resource-referenced …).
	/// </summary>
	internal static class RestErrorCodes
	{
		internal const string SERVICE_FAILURE_ERROR = "service-failure";
		internal const string ENTITY_MISSING_ERROR = "entity-missing";
	}
}
