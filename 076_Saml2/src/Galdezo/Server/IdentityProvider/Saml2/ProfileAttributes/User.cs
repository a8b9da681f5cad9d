/*
 * Profile attribute that reads one property of the current environment's user, chosen by the
 * configured UserAttribute. GetValues returns null when there is no context or user. Scalar fields
 * come back as a one-element array. Memberships returns the names of all groups in the user's
 * MemberOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using GaldezoDAL = Galdezo.DAL;

namespace Galdezo.Server.IdentityProvider.Saml2.ProfileAttributes
{
    [RestResource, JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class User : ProfileAttribute
    {
        /// <summary>
        /// Required, non-null REST property that selects which user field GetValues reads.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
		public UserAttribute Attribute { get; set; }

		public override string[] GetValues()
		{
			// Checked once up front so that every branch below can dereference Current.User.
			if (EnvironmentContext.Current == null || EnvironmentContext.Current.User == null)
				return null;
			
			// Each scalar case wraps the raw property value, null included, so the result can be a
			// one-element array holding null.
			switch (Attribute)
			{
				case UserAttribute.UserName:
					return new string[] { EnvironmentContext.Current.User.Name };
					
				case UserAttribute.UserPrincipalName:
					return new string[] { EnvironmentContext.Current.User.UserPrincipalName };
					
				case UserAttribute.Description:
					return new string[] { EnvironmentContext.Current.User.Description };
					
				case UserAttribute.JobTitle:
					return new string[] { EnvironmentContext.Current.User.JobTitle };
					
				case UserAttribute.Department:
					return new string[] { EnvironmentContext.Current.User.Department };
					
				case UserAttribute.Company:
					return new string[] { EnvironmentContext.Current.User.Company };
					
				case UserAttribute.Street:
					return new string[] { EnvironmentContext.Current.User.Street };
					
				case UserAttribute.PostalCode:
					return new string[] { EnvironmentContext.Current.User.PostalCode };
					
				case UserAttribute.City:
					return new string[] { EnvironmentContext.Current.User.City };
					
				case UserAttribute.Country:
					return new string[] { EnvironmentContext.Current.User.Country };
					
				case UserAttribute.Mail:
					return new string[] { EnvironmentContext.Current.User.Mail };
					
				case UserAttribute.Telephone:
					return new string[] { EnvironmentContext.Current.User.Telephone };
					
				case UserAttribute.Mobile:
					return new string[] { EnvironmentContext.Current.User.Mobile };
					
				case UserAttribute.Fax:
					return new string[] { EnvironmentContext.Current.User.Fax };
					
				// Group names keep MemberOf order; a user with an empty MemberOf gets an empty
				// array rather than null.
				case UserAttribute.Memberships:
					List<string> groups = new List<string>();
					foreach (Galdezo.Server.BLL.Group group in EnvironmentContext.Current.User.MemberOf)
						groups.Add(group.Name);
					return groups.ToArray();
					
				case UserAttribute.DisplayName:
					return new string[] { EnvironmentContext.Current.User.DisplayName };
				
				// Every declared member has a case, so this is reached only by undeclared values
				// such as (UserAttribute)99.
				default:
					throw new Exception("Invalid value for UserAttribute");
			}
		}
    }
}
