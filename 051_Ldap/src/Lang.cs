namespace Galdezo.Ldap {

	/// <summary>
	/// Texts of the LDAP errors. Their resource is not in the tree: each hands on its key.
	/// </summary>
	internal static class Lang {
		internal const string Usage = @"Usage";
		internal const string SuccessfulResult = @"SuccessfulResult";
		internal const string OperationsError = @"OperationsError";
		internal const string ConnectionFailed = @"ConnectionFailed";
		internal const string ProtocolError = @"ProtocolError";
		internal const string UnknownLdapError = @"UnknownLdapError";
		internal const string LdapErrorCode = nameof(LdapErrorCode);
		internal const string Dot = nameof(Dot);
	}

}
