/*
 * Models a directory group and fills it from an LDAP search result, looking up each attribute by
 * the names given in an AttributeNameMap. Each attribute uses only its first value, and a missing
 * or empty attribute leaves the property at Guid.Empty or null.
 */
using System;
using System.DirectoryServices.Protocols;

namespace Galdezo.Ldap {
	public class Group : DirectoryObject {
		private string description;
		private string displayName;

		/// <summary>
		/// Public constructor for callers that only know the DN; all other properties start unset.
		/// </summary>
		public Group(string dn) : base(dn, DirectoryObjectType.Group) {
		}

		internal Group(SearchResultEntry entry, AttributeNameMap names) : base(entry.DistinguishedName, DirectoryObjectType.Group) {
			// A byte[] value is read as the raw 16-byte GUID, and any other value is parsed from
			// its string form, so Guid.Parse throws on a malformed string.
			this.ID = entry.Attributes[names.GroupAttributes.GroupObjectGuidAttribute]?.Count > 0 ? (entry.Attributes[names.GroupAttributes.GroupObjectGuidAttribute][0].GetType() == typeof(byte[]) ? new Guid((byte[]) entry.Attributes[names.GroupAttributes.GroupObjectGuidAttribute][0]) : Guid.Parse(entry.Attributes[names.GroupAttributes.GroupObjectGuidAttribute][0].ToString())) : Guid.Empty;
			this.Name = entry.Attributes[names.GroupAttributes.GroupNameAttribute]?.Count > 0 ? entry.Attributes[names.GroupAttributes.GroupNameAttribute][0].ToString() : null;
			this.DisplayName = entry.Attributes[names.GroupAttributes.GroupDisplayNameAttribute]?.Count > 0 ? entry.Attributes[names.GroupAttributes.GroupDisplayNameAttribute][0].ToString() : null;
			// Unlike the other attributes, the description attribute name may be null in the map,
			// and then Description is simply left null.
			this.Description = names.GroupAttributes.GroupDescriptionAttribute != null && entry.Attributes[names.GroupAttributes.GroupDescriptionAttribute]?.Count > 0 ? entry.Attributes[names.GroupAttributes.GroupDescriptionAttribute][0].ToString() : null;
		}

		public string Description {
			get {
				return this.description;
			}

			set {
				this.description = value;
			}
		}

		public string DisplayName {
			get {
				return this.displayName;
			}

			set {
				this.displayName = value;
			}
		}
	}
}
