namespace Galdezo.Agent.Rpc {
	/// <summary>
	/// The JSON-RPC method names of <see cref="IPrimaryServer"/>, <see cref="IPrimaryServerEvents"/> and
	/// <see cref="IPrimaryServerTasks"/> on the primary server's agent websocket.
	/// </summary>
	public static class IPrimaryServerMethods {
		public const string Ping = "Ping";
		public const string UpdateInfo = "UpdateInfo";
		public const string Push = "Push";
		public const string Reset = "Reset";
		public const string TaskGet = "Get";
		public const string TaskQuery = "Query";
		public const string TaskUpdate = "Update";
	}
}
