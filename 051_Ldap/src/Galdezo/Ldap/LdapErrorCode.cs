namespace Galdezo.Ldap {

	/// <summary>
	/// Represents known LDAP error codes.
	/// </summary>
	public enum LdapErrorCode {

		/// <summary>
		/// Unknown error.
		/// </summary>
		Unknown,

		/// <summary>
		/// Invalid credentials.
		/// </summary>
		InvalidCredentials,

		/// <summary>
		/// Access denied.
		/// </summary>
		AccessDenied,

		/// <summary>
		/// Server unavailable.
		/// </summary>
		Unavailable,

		/// <summary>
		/// Retry.
		/// </summary>
		Retry

	}

}
