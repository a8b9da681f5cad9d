namespace Galdezo.Server.BLL.Rpc
{
	/// <summary>
	/// Names of the values in the entry a policy is tested against.
	/// </summary>
	internal static class Constants
	{
		/// <summary>The caller the test is made for.</summary>
		internal const string RPC_CONTEXT = "rpc";

		/// <summary>The zone the test is made in.</summary>
		internal const string GALDEZO_CONTEXT_ZONE = "zone";

		/// <summary>The environment context, as Entity.Authorized names it.</summary>
		internal const string GALDEZO_CONTEXT_TOKEN = "context";
	}
}
