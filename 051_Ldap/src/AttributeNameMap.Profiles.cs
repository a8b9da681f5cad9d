/// <summary>
/// DirectoryProfiles fills each map under the names below. They are the attribute-name properties that
/// the directory objects read, taken in the order both are declared (27 user, 10 group and 2 container
/// names); the profiles' hidden values are handed on as they are.
/// </summary>
internal partial class AttributeNameMap {

	internal partial class UserAttributeNames {

		internal string Domain { get => ObjectClassAttribute; set => ObjectClassAttribute = value; }
		internal string Locate { get => CommonNameAttribute; set => CommonNameAttribute = value; }
		internal string Permission { get => SurnameAttribute; set => SurnameAttribute = value; }
		internal string Version { get => GivenNameAttribute; set => GivenNameAttribute = value; }
		internal string Active { get => InitialsAttribute; set => InitialsAttribute = value; }
		internal string Group { get => LogonNameAttribute; set => LogonNameAttribute = value; }
		internal string Member { get => ObjectSidAttribute; set => ObjectSidAttribute = value; }
		internal string OrganizationalUnit { get => ObjectGuidAttribute; set => ObjectGuidAttribute = value; }
		internal string OrganizationOU { get => SamAccountNameAttribute; set => SamAccountNameAttribute = value; }
		internal string User { get => UserPrincipalNameAttribute; set => UserPrincipalNameAttribute = value; }
		internal string UNIX { get => EmployeeIdAttribute; set => EmployeeIdAttribute = value; }
		internal string uid { get => DisplayNameAttribute; set => DisplayNameAttribute = value; }
		internal string Enabled { get => DescriptionAttribute; set => DescriptionAttribute = value; }
		internal string Disabled { get => TitleAttribute; set => TitleAttribute = value; }
		internal string Created { get => DepartmentAttribute; set => DepartmentAttribute = value; }
		internal string Modified { get => CompanyAttribute; set => CompanyAttribute = value; }
		internal string Subschema { get => StreetAttribute; set => StreetAttribute = value; }
		internal string RootDSE { get => PostalCodeAttribute; set => PostalCodeAttribute = value; }
		internal string Flat { get => CityAttribute; set => CityAttribute = value; }
		internal string Description { get => CountryAttribute; set => CountryAttribute = value; }
		internal string EMail { get => MailAttribute; set => MailAttribute = value; }
		internal string Display { get => TelephoneAttribute; set => TelephoneAttribute = value; }
		internal string Header { get => MobileAttribute; set => MobileAttribute = value; }
		internal string PhoneNumber { get => FaxAttribute; set => FaxAttribute = value; }
		internal string ExternalDN { get => ThumbnailPhotoAttribute; set => ThumbnailPhotoAttribute = value; }
		internal string parentOU { get => ManagerAttribute; set => ManagerAttribute = value; }
		internal string Container { get => MemberOfAttribute; set => MemberOfAttribute = value; }
	}

	internal partial class GroupAttributeNames {

		internal string CommonName { get => GroupObjectGuidAttribute; set => GroupObjectGuidAttribute = value; }
		internal string Members { get => GroupNameAttribute; set => GroupNameAttribute = value; }
		internal string EMailFilter { get => GroupDescriptionAttribute; set => GroupDescriptionAttribute = value; }
		internal string GroupFilter { get => GroupMailAttribute; set => GroupMailAttribute = value; }
		internal string Member { get => GroupMemberAttribute; set => GroupMemberAttribute = value; }
		internal string OrganizationalUnit { get => GroupMemberOfAttribute; set => GroupMemberOfAttribute = value; }
		internal string Description { get => GroupManagedByAttribute; set => GroupManagedByAttribute = value; }
		internal string UserPasswordExpirationDateType { get => GroupDisplayNameAttribute; set => GroupDisplayNameAttribute = value; }
		internal string Populated { get => GroupSidAttribute; set => GroupSidAttribute = value; }
		internal string Container { get => GroupCommonNameAttribute; set => GroupCommonNameAttribute = value; }
	}

	internal partial class ExtraAttributeNames {

		internal string CommonName { get => ContainerNameAttribute; set => ContainerNameAttribute = value; }
		internal string Container { get => ContainerDescriptionAttribute; set => ContainerDescriptionAttribute = value; }
	}
}
