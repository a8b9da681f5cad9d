/*
 * Sets fixed version numbers and a suffix, then formats them as one string. It also defines
 * JSON-mapped records for application icons, application and desktop pools, entitlements and
 * identities. The version values are set in the static constructor before Format can read them.
 * The record classes hold only data and map to JSON keys through property attributes.
 * ApplicationPoolInfo and DesktopPoolInfo share the pool fields of the abstract PoolInfo.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

internal static class VersionInfo
{
    internal static int Major;

    internal static int Minor;

    internal static int Build;

    internal static int Revision;

    internal static string Label;

    internal static string Suffix;

    /// <summary>
    /// The static constructor runs before any member is first used, so Format always sees the final
    /// Suffix. Suffix starts as a resolved default. It takes Label only when Label is non-blank,
    /// equals neither of two resolved strings (ignoring case) and does not start with a third.
    /// </summary>
    static VersionInfo()
    {
        Major = 4;
        Minor = 2;
        Build = 3735;
        Revision = 5913;
        Label = "";
        Suffix = StringResolver.bh("", 59522);
        if (string.IsNullOrWhiteSpace(Label) || Label.Equals(StringResolver.bh("", 59184), System.StringComparison.OrdinalIgnoreCase) || Label.Equals(StringResolver.bh("", 60947), System.StringComparison.OrdinalIgnoreCase) || Label.StartsWith(StringResolver.bh("", 59898), System.StringComparison.OrdinalIgnoreCase))
        {
            Suffix = StringResolver.bh("", 59522);
        }
        else
        {
            Suffix = Label;
        }
    }

    /// <summary>
    /// Joins Major, Minor, Build and Revision with the same resolved separator. Suffix, wrapped in
    /// two resolved delimiters, is appended only when it differs by ordinal comparison from another
    /// resolved string; otherwise nothing follows Revision.
    /// </summary>
    internal static string Format()
    {
        return Major.ToString() + StringResolver.bh("", 58546) + Minor.ToString() + StringResolver.bh("", 58546) + Build.ToString() + StringResolver.bh("", 58546) + Revision.ToString() + (!Suffix.Equals(StringResolver.bh("", 58341)) ? StringResolver.bh("", 60298) + Suffix + StringResolver.bh("", 60845) : "");
    }
}

namespace Galdezo.Server.Connector.VMwareHorizon
{
	/// <summary>
	/// With opt-in serialization, only members marked with the property attribute are read or
	/// written. Members marked without a Name use their own member name as the JSON key.
	/// </summary>
	[Galdezo.Json.JsonObjectAttribute(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
	public class ApplicationIcon
	{
		[Galdezo.Json.JsonPropertyAttribute]
		public string ID
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public string Data
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public int Width
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public int Height
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "icon_hash")]
		public string IconHash
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "icon_source")]
		public string IconSource
		{
			get;
			set;
		}

		/// <summary>
		/// A single icon record can list several pool ids. The property may be null when the key is
		/// absent from the JSON.
		/// </summary>
		[Galdezo.Json.JsonPropertyAttribute(Name = "application_pool_ids")]
		public IEnumerable<string> ApplicationPoolIds
		{
			get;
			set;
		}
	}
	public class ApplicationPoolInfo : PoolInfo
	{
		[Galdezo.Json.JsonPropertyAttribute(Name = "version")]
		public string Version
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "icon_ids")]
		public IEnumerable<string> Icons
		{
			get;
			set;
		}
	}
	public class DesktopPoolInfo : PoolInfo
	{
	}
	[Galdezo.Json.JsonObjectAttribute(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
	public class EntitlementInfo
	{
		[Galdezo.Json.JsonPropertyAttribute]
		public string ID
		{
			get;
			set;
		}

		/// <summary>
		/// Holds the ids of the directory users or groups attached to the entitlement named by ID.
		/// Null when the key is missing, so callers must check before iterating.
		/// </summary>
		[Galdezo.Json.JsonPropertyAttribute(Name = "ad_user_or_group_ids")]
		public List<string> SIDs
		{
			get;
			set;
		}
	}
	[Galdezo.Json.JsonObjectAttribute(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
	public class IdentityInfo
	{
		[Galdezo.Json.JsonPropertyAttribute]
		public string ID
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "email")]
		public string Mail
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "display_name")]
		public string DisplayName
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "login_name")]
		public string LoginName
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "name")]
		public string Name
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "upn")]
		public string UPN
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public string Domain
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public bool Group
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public Guid GUID
		{
			get;
			set;
		}
	}
	/// <summary>
	/// Abstract base holding the fields that both pool kinds share. DesktopPoolInfo adds no
	/// members, so it carries exactly these fields.
	/// </summary>
	[Galdezo.Json.JsonObjectAttribute(MemberSerialization = Galdezo.Json.MemberSerialization.OptIn)]
	public abstract class PoolInfo
	{
		[Galdezo.Json.JsonPropertyAttribute]
		public string ID
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public bool Enabled
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute]
		public string Name
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "display_name")]
		public string DisplayName
		{
			get;
			set;
		}

		[Galdezo.Json.JsonPropertyAttribute(Name = "description")]
		public string Description
		{
			get;
			set;
		}
	}
}
