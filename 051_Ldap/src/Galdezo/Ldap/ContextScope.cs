namespace Galdezo.Ldap {

	/// <summary>
	/// Possible scopes for objects under a context.
	/// </summary>
	public enum ContextScope {

		/// <summary>
		/// Scope is limited to base context only.
		/// </summary>
		Base,

		/// <summary>
		/// Scope covers base context and all sub-containers.
		/// </summary>
		Subtree

	}

}
