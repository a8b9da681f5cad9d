/*
 * Reads one field of the current environment user, selected by the Attribute property. Scalar
 * fields give zero or one value, and Memberships gives one group name per group. When there is no
 * environment context or no user, the result is an empty array, so MakeArray skips this attribute.
 */
using System.Linq;
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.Json;

namespace Galdezo.Server.BLL.IdpAttributes
{
	[JsonObject]
	[RestResource]
	public class User : IdpAttribute
	{
		#region Properties

		[RestProperty(Required = true, Nullable = false)]
		public UserAttribute Attribute
		{ get; set; }

		/// <summary>
		/// Turns null or "" into an empty array, so a blank user field adds nothing to MakeArray's
		/// output instead of adding an empty string.
		/// </summary>
		private static string[] MakeValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return new string[0];

			return new string[] { value };
		}

		#endregion

		#region Methods

		public override string[] GetValues()
		{
			if (EnvironmentContext.Current == null)
				return new string[0];
			if (EnvironmentContext.Current.User == null)
				return new string[0];

			// Each UserAttribute member has its own case. A value outside the enum, such as
			// (UserAttribute)99, reaches default and throws, and so does any new member added
			// without a case here.
			switch (Attribute)
			{
				case UserAttribute.UserName:
					return MakeValue(EnvironmentContext.Current.User.Name);

				case UserAttribute.UserPrincipalName:
					return MakeValue(EnvironmentContext.Current.User.UserPrincipalName);

				case UserAttribute.Description:
					return MakeValue(EnvironmentContext.Current.User.Description);

				case UserAttribute.JobTitle:
					return MakeValue(EnvironmentContext.Current.User.JobTitle);

				case UserAttribute.Department:
					return MakeValue(EnvironmentContext.Current.User.Department);

				case UserAttribute.Company:
					return MakeValue(EnvironmentContext.Current.User.Company);

				case UserAttribute.Street:
					return MakeValue(EnvironmentContext.Current.User.Street);

				case UserAttribute.PostalCode:
					return MakeValue(EnvironmentContext.Current.User.PostalCode);

				case UserAttribute.City:
					return MakeValue(EnvironmentContext.Current.User.City);

				case UserAttribute.Country:
					return MakeValue(EnvironmentContext.Current.User.Country);

				case UserAttribute.Mail:
					return MakeValue(EnvironmentContext.Current.User.Mail);

				case UserAttribute.Telephone:
					return MakeValue(EnvironmentContext.Current.User.Telephone);

				case UserAttribute.Mobile:
					return MakeValue(EnvironmentContext.Current.User.Mobile);

				case UserAttribute.Fax:
					return MakeValue(EnvironmentContext.Current.User.Fax);

				// A null MemberOf gives an empty array. Group names are otherwise copied as they
				// are, with no filtering of null or repeated names.
				case UserAttribute.Memberships:
					if (EnvironmentContext.Current.User.MemberOf == null)
						return new string[0];

					var groups = new List<string>();

					foreach (var group in EnvironmentContext.Current.User.MemberOf)
						groups.Add(group.Name);

					return groups.ToArray();

				case UserAttribute.DisplayName:
					return MakeValue(EnvironmentContext.Current.User.DisplayName);

				default:
					throw new global::System.Exception($"No value found for user attribs '{Attribute}'");
			}
		}

		#endregion
	}
}
