/// <summary>
/// The names below are the ones DirectoryProfiles fills from its string table; the attribute names
/// the directory objects read are set to the standard schema names they are named after.
/// </summary>
internal partial class AttributeNameMap {

	internal partial class UserAttributeNames {

		internal string Domain, Locate, Permission, Version, Active, Group, Member, OrganizationalUnit, OrganizationOU, User, UNIX, uid,
			Enabled, Disabled, Created, Modified, Subschema, RootDSE, Flat, Description, EMail, Display, Header, PhoneNumber, ExternalDN, parentOU, Container;

		internal UserAttributeNames() {
			ObjectClassAttribute = @"objectClass";
			CommonNameAttribute = @"cn";
			SurnameAttribute = @"sn";
			GivenNameAttribute = @"givenName";
			InitialsAttribute = @"initials";
			LogonNameAttribute = @"sAMAccountName";
			ObjectSidAttribute = @"objectSid";
			ObjectGuidAttribute = @"objectGUID";
			SamAccountNameAttribute = @"sAMAccountName";
			UserPrincipalNameAttribute = @"userPrincipalName";
			EmployeeIdAttribute = @"employeeID";
			DisplayNameAttribute = @"displayName";
			DescriptionAttribute = @"description";
			TitleAttribute = @"title";
			DepartmentAttribute = @"department";
			CompanyAttribute = @"company";
			StreetAttribute = @"streetAddress";
			PostalCodeAttribute = @"postalCode";
			CityAttribute = @"l";
			CountryAttribute = @"co";
			MailAttribute = @"mail";
			TelephoneAttribute = @"telephoneNumber";
			MobileAttribute = @"mobile";
			FaxAttribute = @"facsimileTelephoneNumber";
			ThumbnailPhotoAttribute = @"thumbnailPhoto";
			ManagerAttribute = @"manager";
			MemberOfAttribute = @"memberOf";
		}
	}

	internal partial class GroupAttributeNames {

		internal string CommonName, Members, EMailFilter, GroupFilter, Member, OrganizationalUnit, Description, UserPasswordExpirationDateType, Populated, Container;

		internal GroupAttributeNames() {
			GroupObjectGuidAttribute = @"objectGUID";
			GroupNameAttribute = @"sAMAccountName";
			GroupDescriptionAttribute = @"description";
			GroupMailAttribute = @"mail";
			GroupMemberAttribute = @"member";
			GroupMemberOfAttribute = @"memberOf";
			GroupManagedByAttribute = @"managedBy";
			GroupDisplayNameAttribute = @"displayName";
			GroupSidAttribute = @"objectSid";
			GroupCommonNameAttribute = @"cn";
		}
	}

	internal partial class ExtraAttributeNames {

		internal string CommonName, Container;

		internal ExtraAttributeNames() {
			ContainerNameAttribute = @"ou";
			ContainerDescriptionAttribute = @"description";
		}
	}
}
