using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL.IdpAttributes
{
	[RestResource]
	[JsonObject]
	[RestResourceDescendants(typeof(Static), typeof(User), typeof(Transient), typeof(Persistent))]
	public abstract class IdpAttribute
	{
		#region Methods

		/// <summary>
        /// Returns the values of the attribute.
        /// </summary>
		/// <returns>The values of the attribute.</returns>
		public abstract string[] GetValues();

		/// <summary>
        /// Returns the values of the attribute <see cref="IdpAttribute"/> list as single string array.
        /// </summary>
		/// <param name="attributes">The attribute list to process.</param>
		/// <returns>The values the attribute list.</returns>
		public static string[] MakeArray(IList<IdpAttribute> attributes)
		{
			if (attributes == null)
				return new string[0];
			
			var values = new List<string>();
			foreach (var attribute in attributes)
				values.AddRange(attribute.GetValues());
			
			return values.ToArray();
		}

		#endregion
	}
}
