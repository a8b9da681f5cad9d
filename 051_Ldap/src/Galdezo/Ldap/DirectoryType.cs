namespace Galdezo.Ldap {

	/// <summary>
	/// Represents all possible directory types available.
	/// </summary>
	public enum DirectoryType {

		/// <summary>
		/// Unknown directory type.
		/// </summary>
		Unknown,

		/// <summary>
		/// Active Directory.
		/// </summary>
		ActiveDirectory,

		/// <summary>
		/// eDirectory.
		/// </summary>
		eDirectory,

		/// <summary>
		/// JumpCloud.
		/// </summary>
		JumpCloud

	}

}
