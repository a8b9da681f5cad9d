/*
 * Returns the configured Values array unchanged; REST input marks it required and non-null.
 */
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.BLL.IdpAttributes
{
	[JsonObject]
	[RestResource]
	public class Static : IdpAttribute
	{
		[RestProperty(Nullable = false, Required = true)]
		public string[] Values
		{
			get;
			set;
		}

		public override string[] GetValues()
		{
			return Values;
		}
	}
}
