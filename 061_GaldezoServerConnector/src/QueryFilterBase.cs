using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// A class containing query base information.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn),
	 JsonDerivedAny]
	public abstract class QueryFilterBase
	{
	}
}
