/*
 * Returns the current environment user's ID as the single value, or an empty array when there is
 * no context or no user.
 */
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.BLL.IdpAttributes
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[RestResource]
	public class Persistent : IdpAttribute
	{
		public override string[] GetValues()
		{
			if (EnvironmentContext.Current == null)
				return new string[0];

			if (EnvironmentContext.Current.User == null)
				return new string[0];

			return new string[] { EnvironmentContext.Current.User.ID };
		}
	}
}
