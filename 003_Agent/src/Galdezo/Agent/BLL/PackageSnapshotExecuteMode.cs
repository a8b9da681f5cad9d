namespace Galdezo.Agent.BLL {
	public enum PackageSnapshotExecuteMode {
		/// <summary>
		/// System default setting
		/// </summary>
		None = -1,

		/// <summary>
		/// Always executed
		/// </summary>
		Always = 0,

		/// <summary>
		/// Executed per USER device once.
		/// </summary>
		PerUserPerDevice = 1,

		/// <summary>
		/// Executed per DEVICE once.
		/// </summary>
		PerDevice = 2,

		/// <summary>
		/// Sits well apart from the per-user and per-device values 0 to 2.
		/// </summary>
		ForceInstall = 100
	}
}
