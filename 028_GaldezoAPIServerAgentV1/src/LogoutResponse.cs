/*
 * Empty response body for logout; it carries no fields.
 */
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class LogoutResponse
	{
	}
}
