namespace Galdezo.Ldap {

	/// <summary>
	/// Represents all possible LDAP Directory Object types.
	/// </summary>
	public enum DirectoryObjectType {

		/// <summary>
		/// User object type.
		/// </summary>
		User,

		/// <summary>
		/// Group object type.
		/// </summary>
		Group

	}

}
