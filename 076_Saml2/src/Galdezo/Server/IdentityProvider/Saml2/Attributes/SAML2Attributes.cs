/*
 * Concrete attribute sources built on BLL.IdpAttribute through the alias below, not on the
 * abstract Saml2 Attribute class. Persistent and User read from the current environment's user,
 * Static returns configured values, and Transient generates a value on each call. Persistent and
 * User return null when there is no current context or user, and UserAttribute selects which user
 * field User reports.
 */
using Galdezo.Json;
using Galdezo.Rest;
using System.Collections.Generic;
using Attribute = Galdezo.Server.BLL.IdpAttribute;

namespace Galdezo.Server.IdentityProvider.Saml2.Attributes
{
  [RestResource]
  [JsonObject(MemberSerialization.OptIn)]
  public class Persistent : Attribute
  {
    /// <summary>
    /// Returns the current user's ID as a one-element array, so the value depends only on who the
    /// current user is.
    /// </summary>
    public override string[] GetValues()
    {
      if (Galdezo.Server.BLL.EnvironmentContext.Current == null) return null;
      if (Galdezo.Server.BLL.EnvironmentContext.Current.User == null) return null;

      return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.ID };
    }
  }

  [RestResource]
  [JsonObject(MemberSerialization.OptOut)]
  public class Transient : Attribute
  {
    /// <summary>
    /// Builds a fresh Guid on every call, so repeated calls give different values and nothing ties
    /// the value to the user.
    /// </summary>
    public override string[] GetValues()
    {
      return new string[] { System.Guid.NewGuid().ToString() };
    }
  }

  [RestResource]
  [JsonObject(MemberSerialization.OptOut)]
  public class User : Attribute
  {
    /// <summary>
    /// Selects which field of the current user GetValues reports.
    /// </summary>
    [RestProperty(Required = true, Nullable = false)]
    public UserAttribute Attribute { get; set; }

    public override string[] GetValues()
    {
      if (Galdezo.Server.BLL.EnvironmentContext.Current == null) return null;
      if (Galdezo.Server.BLL.EnvironmentContext.Current.User == null) return null;
      switch (Attribute)
      {
        // Single-field cases return a one-element array even when that field is null.
        case UserAttribute.UserName:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Name };
        case UserAttribute.UserPrincipalName:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.UserPrincipalName };
        case UserAttribute.Description:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Description };
        case UserAttribute.JobTitle:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.JobTitle };
        case UserAttribute.Department:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Department };
        case UserAttribute.Company:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Company };
        case UserAttribute.Street:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Street };
        case UserAttribute.PostalCode:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.PostalCode };
        case UserAttribute.City:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.City };
        case UserAttribute.Country:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Country };
        case UserAttribute.Mail:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Mail };
        case UserAttribute.Telephone:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Telephone };
        case UserAttribute.Mobile:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Mobile };
        case UserAttribute.Fax:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.Fax };
        // This is the only case that can return several values: one group name per membership, or
        // an empty array when the user belongs to no group.
        case UserAttribute.Memberships:
          var groups = new List<string>();
          foreach (var group in Galdezo.Server.BLL.EnvironmentContext.Current.User.MemberOf) groups.Add(group.Name);
          return groups.ToArray();
        case UserAttribute.DisplayName:
          return new string[] { Galdezo.Server.BLL.EnvironmentContext.Current.User.DisplayName };
        // Reached for any number outside the enum, such as 16 cast to UserAttribute.
        default:
          throw new System.Exception("Unknown user attribute: " + Attribute);
      }
    }
  }

  [RestResource]
  [JsonObject(MemberSerialization.OptOut)]
  public class Static : Attribute
  {
    [RestProperty(Required = true, Nullable = false)]
    public string[] Values { get; set; }

    public override string[] GetValues()
    {
      // Returns the configured array itself, so a caller that changes an element changes the
      // configuration.
      return Values;
    }
  }

  /// <summary>
  /// Each member has an explicit number, so inserting or reordering members leaves existing numbers
  /// unchanged.
  /// </summary>
  public enum UserAttribute
  {
    UserName = 0,
    UserPrincipalName = 1,
    Memberships = 2,
    Description = 3,
    JobTitle = 4,
    Department = 5,
    Company = 6,
    Street = 7,
    PostalCode = 8,
    City = 9,
    Country = 10,
    Mail = 11,
    Telephone = 12,
    Mobile = 13,
    Fax = 14,
    DisplayName = 15,
  }

}
