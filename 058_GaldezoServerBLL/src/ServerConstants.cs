using System;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The server program: the path under which its REST API is served.
	/// </summary>
	internal static class GaldezoServer
	{
		internal const string Name = "/service/api/v3/";
	}

	/// <summary>
	/// The server's version as the API reports it.
	/// </summary>
	internal static class RuntimeVersion
	{
		internal static string Format() => typeof(RuntimeVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
	}

	internal static class ApiHeader
	{
		internal const string HttpStrictTransportSecurity = "Strict-Transport-Security";
	}

	/// <summary>
	/// Names of the values a REST request carries through the service handler.
	/// </summary>
	internal static class RequestData
	{
		internal const string CacheScope = "CacheScope";
	}

	/// <summary>
	/// HTTP method names as the entity sets check them.
	/// </summary>
	internal static class HttpMethod
	{
		internal const string Get = "GET";
		internal const string Post = "POST";
		internal const string Options = "OPTIONS";
	}

	/// <summary>
	/// Error codes of faults that follow the JSON-RPC error names.
	/// </summary>
	internal static class JsonRpcError
	{
		internal const string ERR_INVALID_REQUEST = "invalid_request";
	}

	/// <summary>
	/// Names of the server settings that the insights read.
	/// </summary>
	internal static class SettingName
	{
		internal const string Insights_Samples = "Server/Reporting/Insights/Detailed";
		internal const string Insights_Enabled = "Server/Reporting/Gathering";
		internal const string Insights_Replica = "Server/Reporting/Insights/Replica";
		internal const string Insights_ReplicaSecondary = "Server/Reporting/Insights/Replica/Secondary";
	}

	/// <summary>
	/// Names of the server settings that choose and configure the content storage.
	/// </summary>
	internal static class ConfigASShell
	{
		internal const string STORAGE_PROVIDER = "Server/Storage/Content/Active";
		internal const string STORAGE_PROVIDER_AZURE = "azure";
		internal const string STORAGE_BACKUP = "Server/Storage/Content/Direct";
		internal const string STORAGE_TIERACCESS = "Server/Storage/Azure/Tier";
		internal const string STORAGE_KEY = "Server/Storage/Azure/AccountKey";
		internal const string STORAGE_NAME = "Server/Storage/Azure/AccountName";
		internal const string STORAGE_ACCOUNTMODE = "Server/Storage/Azure/AccountMode";
		internal const string STORAGE_PATH = "Server/Storage/Azure/Path";
		internal const string STORAGE_PUBLICID = "Server/Storage/Azure/PublicID";
		internal const string STORAGE_CUSTOMID = "Server/Storage/Azure/CustomID";
		internal const string STORAGE_APPID = "Server/Storage/Azure/AppID";
	}

	/// <summary>
	/// The values of the "Server/Storage/Content/Active" setting.
	/// </summary>
	internal static class ActiveStorage
	{
		internal const string FileStorageReference = "file";
	}

	/// <summary>
	/// Direct upload and download through Azure storage are off unless a setting names the URLs.
	/// </summary>
	internal static class AzureContainerLimitPolicy
	{
		internal const string DefaultUploadUrl = "";
		internal const string DefaultDownloadUrl = "";
	}

	/// <summary>
	/// Texts of the server's errors. Their resource is not in the tree: each hands on its key.
	/// </summary>
	internal static class GaldezoStrings
	{
		internal const string OnlyApi = nameof(OnlyApi);
		internal const string NoSourceSpecifiedForSystemUpdate = nameof(NoSourceSpecifiedForSystemUpdate);
		internal const string NoResponseFromSatellite = nameof(NoResponseFromSatellite);
		internal const string UnexpectedValue = nameof(UnexpectedValue);
	}

	/// <summary>
	/// Names of the server settings a satellite keeps.
	/// </summary>
	internal static class GaldezoSettings
	{
		internal const string ContentSyncStatus = "Server/Networking/Distribution";
	}

	/// <summary>
	/// The membership every signed-in user has.
	/// </summary>
	internal static class SystemIdentifiers
	{
		internal const string UsersAndComputers = "valid-user";
	}

	internal static class CommonTerms
	{
		internal const string Parent = "Parent";
	}

	/// <summary>
	/// Texts of the zone's errors. Their resource is not in the tree: each hands on its key.
	/// </summary>
	internal static class LocalStrings
	{
		internal const string UserNotFound = nameof(UserNotFound);
		internal const string AdminPolicyNotFound = nameof(AdminPolicyNotFound);
	}
}
