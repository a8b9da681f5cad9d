/*
 * Describes a user or principal as a JSON-mapped object with a string ID, an integer Type code and
 * name, display name, mail and user principal name strings. Every property uses the Default ignore
 * condition, and Workspace keeps one of these in its User property.
 */
using System;
using Galdezo.Agent.DAL;
using Galdezo.DAL;
using Galdezo.Json;
namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class Identity
	{
		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "ID" )]
		public string ID { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Type" )]
		public int Type { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Name")]
        public string Name { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "DisplayName")]
        public string DisplayName { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Mail")]
        public string Mail { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "UserPrincipalName")]
        public string UserPrincipalName { get; set; }
    }
}
