namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The claim names of the tokens the server issues and reads: the registered JWT and OpenID Connect names where
	/// one exists, short names of the server's own otherwise.
	/// </summary>
	public static class ClaimTypes
	{
		public const string ID = "sub";
		public const string SYSTEM = "sid";
		public const string ZONE = "zid";
		public const string WS = "wid";
		public const string SESSION = "ses";
		public const string USER_TYPE = "utp";
		public const string ENVIRONMENT_TYPE = "env";
		public const string TARGET = "tgt";
		public const string ACTION = "act";
		public const string REFRESH = "rti";
		public const string SCOPE = "scope";
		public const string NONCE = "nonce";
		public const string NAME = "name";
		public const string USERNAME = "preferred_username";
		public const string JWT_ISSUER = "iss";
		public const string AUDIENCE = "aud";
		public const string ISSUED_AT = "iat";
		public const string EXPIRES_AT = "exp";
		public const string TIME_ISSUED = ISSUED_AT;
		public const string TIME_EXPIRATION = EXPIRES_AT;
		public const string TIME_AUTH = "auth_time";
		public const string AT_HASH = "at_hash";
		public const string CODE_CHALLENGE = "code_challenge";
		public const string CODE_CHALLENGE_METHOD = "code_challenge_method";
	}
}
