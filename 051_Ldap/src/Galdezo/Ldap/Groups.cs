/*
 * Group operations that check their arguments for null and then delegate each call to the shared
 * LDAP client.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Ldap {
	public class Groups {
		private readonly LDAPClient client;

		internal Groups(LDAPClient client) {
			this.client = client;
		}

		public Group Get(string id) {
			if (id == null) {
				throw new ArgumentNullException(@"id");
			}
			// The "as" cast yields null both when nothing is found and when the found object is
			// not a Group.
			return this.client.Get(DirectoryObjectType.Group, id, Array.Empty<string>()) as Group;
		}

		public IEnumerable<Group> List() {
			foreach (DirectoryObject directoryObject in this.client.List(DirectoryObjectType.Group, Array.Empty<string>())) {
				// Hard cast, so a non-Group object in the results throws InvalidCastException when
				// the caller reaches it during enumeration.
				yield return (Group) directoryObject;
			}
		}

		public bool ModifyMembership(string id, string member, bool add = true) {
			if (id == null) {
				throw new ArgumentNullException(@"id");
			} else {
				if (member == null) {
					throw new ArgumentNullException(@"member");
				} else {
					// The add flag picks the direction: true adds the member, false removes it.
					return this.client.ModifyMembership(id, member, add);
				}
			}
		}

		public IEnumerable<DirectoryObject> Members(string id, bool recursive = false) {
			if (id == null) {
				throw new ArgumentNullException(@"id");
			}
			return this.client.GetMembers(id, recursive);
		}

		public IEnumerable<Group> Memberships(string id, bool recursive = false) {
			if (id == null) {
				throw new ArgumentNullException(@"id");
			}
			return this.client.Memberships(DirectoryObjectType.Group, id, recursive);
		}
	}
}
