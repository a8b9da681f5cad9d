namespace Galdezo.Agent.Rpc {
	/// <summary>
	/// The JSON-RPC method names of <see cref="IPrimaryServer"/>, <see cref="IPrimaryServerEvents"/> and
	/// <see cref="IPrimaryServerTasks"/> on the primary server's agent websocket.
	/// </summary>
	public static class IPrimaryServerMethods {
		public const string Ping = "ping";
		public const string UpdateInfo = "info/update";
		public const string Push = "events/push";
		public const string Reset = "tasks/reset";
		public const string TaskGet = "tasks/get";
		public const string TaskQuery = "tasks/query";
		public const string TaskUpdate = "tasks/update";
	}
}
