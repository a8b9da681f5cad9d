/*
 * Holds the account lockout settings as a REST resource, with every public property serialized;
 * lockout is off by default, with a threshold of 5, an interval of 60 and a duration of 1800.
 */
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public class AccountLockoutPolicy
	{
		[RestProperty]
		public bool Enabled { get; set; } = false;

		[RestProperty]
		public int ResetInterval { get; set; } = 60;

		[RestProperty]
		public int Threshold { get; set; } = 5;

		[RestProperty]
		public int Duration { get; set; } = 1800;
	}
}
