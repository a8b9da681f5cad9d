using System;
using System.Collections.Generic;

namespace Galdezo.Ldap {

	/// <summary>
	/// Container object for Users in LDAP.
	/// </summary>
	public class Users {

		readonly LDAPClient client;

		internal Users(
			LDAPClient client
		) {
			this.client = client;
		}

		/// <summary>
		/// Gets a User instance.
		/// </summary>
		/// <param name="id">User ID.</param>
		public User Get(
			string id
		) {
			if (id == null) {
				throw new ArgumentNullException(nameof(id));
			}

			return client.Get(DirectoryObjectType.User, id, System.Array.Empty<string>()) as User;
		}

		/// <summary>
		/// Gets a Manager instance.
		/// </summary>
		/// <param name="id">User ID.</param>
		/// <returns>Returns a User instance for Manager.</returns>
		public User Manager(
			string id
		) {
			if (id == null) {
				throw new ArgumentNullException(nameof(id));
			}

			var user = client.Get(
				DirectoryObjectType.User,
				id,
				new[]{
					client.attributes.UserAttributes.ObjectGuidAttribute,
					client.attributes.UserAttributes.SamAccountNameAttribute,
					client.attributes.UserAttributes.ManagerAttribute,
				}
			) as User;

			if (user != null && user.Manager != null) {
				return Get(user.Manager);
			}

			return null;
		}

		/// <summary>
		/// Gets User photo.
		/// </summary>
		/// <param name="id">User ID.</param>
		/// <returns>Returns bitmap as byte array.</returns>
		public byte[] Photo(
			string id
		) {
			if (id == null) {
				throw new ArgumentNullException(nameof(id));
			}

			return client.Photo(id);
		}

		/// <summary>
		/// Lists all user objects in the directory.
		/// </summary>
		/// <returns>Returns a list of User objects.</returns>
		public IEnumerable<User> List() {
			var objects = client.List(DirectoryObjectType.User, System.Array.Empty<string>());

			foreach (var obj in objects) {
				yield return (User)obj;
			}
		}

		/// <summary>
		/// Set password for user object.
		/// </summary>
		/// <param name="id">User ID.</param>
		/// <param name="password">Password.</param>
		/// <param name="oldPassword">Old password value.</param>
		/// <returns>Returns true on success; false if operation failed.</returns>
		public bool SetPassword(
			string id,
			string password,
			string oldPassword
		) {
			if (id == null) {
				throw new ArgumentNullException(nameof(id));
			}

			return client.SetPassword(id, password, oldPassword);
		}

		/// <summary>
		/// Gets memberships.
		/// </summary>
		/// <param name="id">User ID.</param>
		/// <param name="recursive">Should the membership search be recursive.</param>
		/// <returns>Returns a list of groups.</returns>
		public IEnumerable<Group> Memberships(
			string id,
			bool recursive = false
		) {
			if (id == null) {
				throw new ArgumentNullException(nameof(id));
			}

			return client.Memberships(DirectoryObjectType.User, id, recursive);
		}

	}

}
