using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		//Resets all data and preferences
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ResetRequest : RequestBase
		{
			[JsonProperty]
			public bool packages; //Restore all packages to the default state
			[JsonProperty]
			public bool config; //Restore config to the default state
		}
		public static void Remove(ApiContext context, ResetRequest request)
		{
			context.manager.Execute("server/portal/reset", request);
		}
	}
}
