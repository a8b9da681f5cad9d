/*
 * Thin front for container listing that hands every request straight to the shared LDAP client.
 */
using System.Collections.Generic;

namespace Galdezo.Ldap {
	public class Containers {
		private readonly LDAPClient client;

		internal Containers(LDAPClient client) {
			this.client = client;
		}

		public IEnumerable<Container> List(string dn) {
			return this.client.GetContainers(dn);
		}
	}
}
