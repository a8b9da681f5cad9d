/*
 * Builds a User either from a DN alone or from an LDAP search entry, reading each field through
 * the server attribute names held in an AttributeNameMap. The entry constructor takes only the
 * first value of each attribute. It leaves a field null, or the ID empty, when the attribute is
 * absent or has no values. Optional names such as title or mail may themselves be null, and then
 * the lookup is skipped; the GUID, account name, UPN and display name are looked up without that
 * test.
 */
using System;

namespace Galdezo.Ldap {

	/// <summary>
	/// Represents User object in LDAP directory.
	/// </summary>
	public class User :
		DirectoryObject {

		/// <summary>
		/// Initializes a new instance of the User class.
		/// </summary>
		/// <param name="dn">Distinguished name.</param>
		public User(
			string dn
		) : base(dn, DirectoryObjectType.User)
		{}

		/// <summary>
		/// In each step the ?. makes a null lookup count as missing, and the Count &gt; 0 test does
		/// the same for an attribute with zero values, so [0] is read only when a value exists.
		/// </summary>
		internal User(
			System.DirectoryServices.Protocols.SearchResultEntry result,
			AttributeNameMap attributes
		) : base(result.DistinguishedName, DirectoryObjectType.User) {
			// Bytes go to the Guid(byte[]) constructor, which needs exactly 16 of them; any other
			// value is turned to text and parsed, which throws FormatException if it is not GUID
			// text. With no value the ID is Guid.Empty.
			ID = result.Attributes[attributes.UserAttributes.ObjectGuidAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.ObjectGuidAttribute][0].GetType() == typeof(byte[]) ?
					new Guid((byte[])result.Attributes[attributes.UserAttributes.ObjectGuidAttribute][0]) :
					Guid.Parse(result.Attributes[attributes.UserAttributes.ObjectGuidAttribute][0].ToString()) :
				Guid.Empty;

			// Name comes from the account-name attribute, not the common name; with no value Name
			// stays null.
			Name = result.Attributes[attributes.UserAttributes.SamAccountNameAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.SamAccountNameAttribute][0].ToString() :
				null;

			UPN = result.Attributes[attributes.UserAttributes.UserPrincipalNameAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.UserPrincipalNameAttribute][0].ToString() :
				null;

			// Set to true for every entry, whatever attributes were read.
			Enabled = true;

			DisplayName = result.Attributes[attributes.UserAttributes.DisplayNameAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.DisplayNameAttribute][0].ToString() :
				null;

			// From here on each step first tests the mapped name for null, so a map that leaves an
			// optional name unset gives a null field without a lookup.
			Description = attributes.UserAttributes.DescriptionAttribute != null && result.Attributes[attributes.UserAttributes.DescriptionAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.DescriptionAttribute][0].ToString() :
				null;

			JobTitle = attributes.UserAttributes.TitleAttribute != null && result.Attributes[attributes.UserAttributes.TitleAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.TitleAttribute][0].ToString() :
				null;

			Department = attributes.UserAttributes.DepartmentAttribute != null && result.Attributes[attributes.UserAttributes.DepartmentAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.DepartmentAttribute][0].ToString() :
				null;

			Company = attributes.UserAttributes.CompanyAttribute != null && result.Attributes[attributes.UserAttributes.CompanyAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.CompanyAttribute][0].ToString() :
				null;

			Street = attributes.UserAttributes.StreetAttribute != null && result.Attributes[attributes.UserAttributes.StreetAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.StreetAttribute][0].ToString() :
				null;

			City = attributes.UserAttributes.CityAttribute != null && result.Attributes[attributes.UserAttributes.CityAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.CityAttribute][0].ToString() :
				null;

			PostalCode = attributes.UserAttributes.PostalCodeAttribute != null && result.Attributes[attributes.UserAttributes.PostalCodeAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.PostalCodeAttribute][0].ToString() :
				null;

			Country = attributes.UserAttributes.CountryAttribute != null && result.Attributes[attributes.UserAttributes.CountryAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.CountryAttribute][0].ToString() :
				null;

			Mail = attributes.UserAttributes.MailAttribute != null && result.Attributes[attributes.UserAttributes.MailAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.MailAttribute][0].ToString() :
				null;

			Telephone = attributes.UserAttributes.TelephoneAttribute != null && result.Attributes[attributes.UserAttributes.TelephoneAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.TelephoneAttribute][0].ToString() :
				null;

			Mobile = attributes.UserAttributes.MobileAttribute != null && result.Attributes[attributes.UserAttributes.MobileAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.MobileAttribute][0].ToString() :
				null;

			Fax = attributes.UserAttributes.FaxAttribute != null && result.Attributes[attributes.UserAttributes.FaxAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.FaxAttribute][0].ToString() :
				null;

			// Unlike the other steps there is no Count test; the first value is cast with as, so a
			// string value gives null instead of an exception.
			Photo = attributes.UserAttributes.ThumbnailPhotoAttribute != null ?
				result.Attributes[attributes.UserAttributes.ThumbnailPhotoAttribute]?[0] as byte[] :
				null;

			// Kept as the raw first value, the DN string that Users.Manager hands to Get to load
			// the manager.
			Manager = attributes.UserAttributes.ManagerAttribute != null && result.Attributes[attributes.UserAttributes.ManagerAttribute]?.Count > 0 ?
				result.Attributes[attributes.UserAttributes.ManagerAttribute][0].ToString() :
				null;
		}

		/// <summary>
		/// User principal name.
		/// </summary>
		public string UPN { get; set; }

		/// <summary>
		/// Enabled or disabled.
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Display name.
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Description.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Job title.
		/// </summary>
		public string JobTitle { get; set; }

		/// <summary>
		/// Department name.
		/// </summary>
		public string Department { get; set; }

		/// <summary>
		/// Company name.
		/// </summary>
		public string Company { get; set; }

		/// <summary>
		/// Street name.
		/// </summary>
		public string Street { get; set; }

		/// <summary>
		/// Postal code.
		/// </summary>
		public string PostalCode { get; set; }

		/// <summary>
		/// City.
		/// </summary>
		public string City { get; set; }

		/// <summary>
		/// Country.
		/// </summary>
		public string Country { get; set; }

		/// <summary>
		/// Mail address.
		/// </summary>
		public string Mail { get; set; }

		/// <summary>
		/// Telephone number.
		/// </summary>
		public string Telephone { get; set; }

		/// <summary>
		/// Mobile number.
		/// </summary>
		public string Mobile { get; set; }

		/// <summary>
		/// Fax number.
		/// </summary>
		public string Fax { get; set; }

		/// <summary>
		/// Photo as byte array.
		/// </summary>
		public byte[] Photo { get; set; }

		/// <summary>
		/// Manager as DN.
		/// </summary>
		public string Manager { get; set; }

	}

}
