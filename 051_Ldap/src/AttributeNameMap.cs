/// <summary>
/// Maps directory fields to the attribute names used on the server.
/// </summary>
internal partial class AttributeNameMap {

	/// <summary>
	/// Created along with the map, so readers such as User's constructor reach its properties
	/// without a null test; each name inside starts null until set.
	/// </summary>
	internal UserAttributeNames UserAttributes = new UserAttributeNames();

	/// <summary>
	/// Built at construction like the other two sets, with every name inside starting null.
	/// </summary>
	internal GroupAttributeNames GroupAttributes = new GroupAttributeNames();

	internal ExtraAttributeNames ExtraAttributes = new ExtraAttributeNames();

	/// <summary>
	/// Attribute names for user objects.
	/// </summary>
	internal partial class UserAttributeNames {

		internal string ObjectClassAttribute { get; set; }

		internal string CommonNameAttribute { get; set; }

		internal string SurnameAttribute { get; set; }

		internal string GivenNameAttribute { get; set; }

		internal string InitialsAttribute { get; set; }

		internal string LogonNameAttribute { get; set; }

		internal string ObjectSidAttribute { get; set; }

		/// <summary>
		/// User looks this name up without a null test and accepts its first value either as raw
		/// bytes or as text for Guid.Parse; Users.Manager also requests it.
		/// </summary>
		internal string ObjectGuidAttribute { get; set; }

		/// <summary>
		/// User reads this, the UPN and the display name without testing the name for null, while a
		/// null name from description onward makes User leave that field null.
		/// </summary>
		internal string SamAccountNameAttribute { get; set; }

		internal string UserPrincipalNameAttribute { get; set; }

		internal string EmployeeIdAttribute { get; set; }

		internal string DisplayNameAttribute { get; set; }

		internal string DescriptionAttribute { get; set; }

		internal string TitleAttribute { get; set; }

		internal string DepartmentAttribute { get; set; }

		internal string CompanyAttribute { get; set; }

		internal string StreetAttribute { get; set; }

		internal string PostalCodeAttribute { get; set; }

		internal string CityAttribute { get; set; }

		internal string CountryAttribute { get; set; }

		internal string MailAttribute { get; set; }

		internal string TelephoneAttribute { get; set; }

		internal string MobileAttribute { get; set; }

		internal string FaxAttribute { get; set; }

		/// <summary>
		/// User keeps the first value only when it is a byte array; any other type gives a null
		/// Photo.
		/// </summary>
		internal string ThumbnailPhotoAttribute { get; set; }

		/// <summary>
		/// The first value becomes User.Manager as a string, which Users.Manager passes back to Get
		/// as an ID.
		/// </summary>
		internal string ManagerAttribute { get; set; }

		internal string MemberOfAttribute { get; set; }

	}

	/// <summary>
	/// Attribute names for group objects.
	/// </summary>
	internal partial class GroupAttributeNames {

		internal string GroupObjectGuidAttribute { get; set; }

		internal string GroupNameAttribute { get; set; }

		internal string GroupDescriptionAttribute { get; set; }

		internal string GroupMailAttribute { get; set; }

		internal string GroupMemberAttribute { get; set; }

		internal string GroupMemberOfAttribute { get; set; }

		internal string GroupManagedByAttribute { get; set; }

		internal string GroupDisplayNameAttribute { get; set; }

		internal string GroupSidAttribute { get; set; }

		internal string GroupCommonNameAttribute { get; set; }

	}

	/// <summary>
	/// Attribute names for container objects.
	/// </summary>
	internal partial class ExtraAttributeNames {

		internal string ContainerNameAttribute { get; set; }

		internal string ContainerDescriptionAttribute { get; set; }

	}

}
