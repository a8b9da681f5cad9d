/*
 * Plain holder for a directory container, pairing its distinguished name with an optional display
 * name.
 */
namespace Galdezo.Ldap {
	public class Container {
		private string dn;
		private string displayName;

		/// <summary>
		/// Only code in this assembly can create containers; displayName defaults to null when
		/// omitted.
		/// </summary>
		internal Container(string dn, string displayName = null) {
			this.DN = dn;
			this.DisplayName = displayName;
		}

		public string DN {
			get {
				return this.dn;
			}

			set {
				this.dn = value;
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
