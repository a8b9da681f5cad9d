namespace Galdezo.Agent.BLL {
	public enum PackageStatus {
		Unavailable,
		NotInstalled,
		/// <summary>
		/// A new version is released, but current package did not meet requirements.
		/// </summary>
		UpdatePending = 2,
		/// <summary>
		/// Counting on from the explicit 2, UpdateRequired is 3 and Installed is 7.
		/// </summary>
		UpdateRequired,
		Distributing,
		Installing,
		Distributed,
		Installed
	}
}
