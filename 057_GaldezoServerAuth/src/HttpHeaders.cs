namespace Galdezo.Server.Auth
{
	/// <summary>
	/// The CORS response headers the logout answers with: any origin may call it, with any headers and its token.
	/// </summary>
	internal static class HttpHeaders
	{
		internal const string AccessControlAllowOrigin = "Access-Control-Allow-Origin";
		internal const string AccessControlAllowOriginAll = "*";
		internal const string AccessControlAllowHeaders = "Access-Control-Allow-Headers";
		internal const string AccessControlAllowHeadersAll = "*";
		internal const string AccessControlAllowAccessToken = "Access-Control-Allow-Credentials";
		internal const string AccessControlAllowAccessTokenAll = "true";
	}
}
