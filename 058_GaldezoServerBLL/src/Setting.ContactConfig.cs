/*
 * Holds the contact settings as a REST resource, with every public property serialized;
 * RequireGroup defaults to null, while DisableFields starts as an empty array, never null.
 */
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public class ContactConfig
	{
		[RestProperty]
		public string RequireGroup { get; set; } = null;

		[RestProperty]
		public bool RequireMail { get; set; } = false;

		[RestProperty]
		public bool Enabled { get; set; } = true;

		[RestProperty]
		public string[] DisableFields { get; set; } = new string[0];
	}
}
