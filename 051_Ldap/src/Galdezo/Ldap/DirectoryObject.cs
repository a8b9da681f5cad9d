/*
 * Abstract base for directory entries, holding the fields every entry shares: GUID, name,
 * distinguished name and object type.
 */
using System;

namespace Galdezo.Ldap {
	public abstract class DirectoryObject {
		private Guid id;
		private string name;
		private string dn;
		private DirectoryObjectType type;

		public Guid ID {
			get {
				return this.id;
			}

			set {
				this.id = value;
			}
		}

		public string Name {
			get {
				return this.name;
			}

			set {
				this.name = value;
			}
		}

		public string DN {
			get {
				return this.dn;
			}

			set {
				this.dn = value;
			}
		}

		public DirectoryObjectType Type {
			get {
				return this.type;
			}

			set {
				this.type = value;
			}
		}

		/// <summary>
		/// Only DN and Type are set here; ID stays Guid.Empty and Name stays null until a subclass
		/// or caller assigns them.
		/// </summary>
		internal DirectoryObject(string dn, DirectoryObjectType type) {
			this.DN = dn;
			this.Type = type;
		}
	}
}
