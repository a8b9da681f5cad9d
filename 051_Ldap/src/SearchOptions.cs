/*
 * Holds a search base DN, a scope and two recursion flags, one for groups and one for all other
 * object types.
 */
using System;
using Galdezo.Ldap;

internal class SearchOptions {
	private readonly string dn;
	/// <summary>
	/// The only constructor always overwrites these initial values, so its defaults (Base scope, no
	/// recursion) are what apply.
	/// </summary>
	private readonly ContextScope scope = ContextScope.Subtree;
	private bool recursiveForGroups = true;
	private bool recursiveForOthers = true;

	internal string BaseDn {
		get {
			return this.dn;
		}
	}

	internal ContextScope Scope {
		get {
			return this.scope;
		}
	}

	internal bool RecursiveForGroups {
		get {
			return this.recursiveForGroups;
		}

		set {
			this.recursiveForGroups = value;
		}
	}

	internal bool RecursiveForOthers {
		get {
			return this.recursiveForOthers;
		}

		set {
			this.recursiveForOthers = value;
		}
	}

	internal SearchOptions(string dn, ContextScope scope = ContextScope.Base, bool recursiveForGroups = false, bool recursiveForOthers = false) {
		// A null base DN is rejected here, which lets IsWithinBase call EndsWith on it without a
		// null check.
		this.dn = dn ?? throw new ArgumentNullException(@"dn");
		this.scope = scope;
		this.recursiveForGroups = recursiveForGroups;
		this.recursiveForOthers = recursiveForOthers;
	}

	internal bool IsRecursiveFor(DirectoryObjectType type) {
		switch (type) {
			case DirectoryObjectType.Group:
				return this.recursiveForGroups;
			default:
				return this.recursiveForOthers;
		}
	}

	/// <summary>
	/// Returns true only when recursion is on for the type and dn ends with the base DN, ignoring
	/// case; for example, base "dc=corp" and dn "cn=a,dc=corp" give true.
	/// </summary>
	internal bool IsWithinBase(DirectoryObjectType type, string dn) {
		switch (type) {
			case DirectoryObjectType.Group:
				if (this.recursiveForGroups) {
					return dn.EndsWith(this.dn, StringComparison.OrdinalIgnoreCase);
				}
				break;
			default:
				if (this.recursiveForOthers) {
					return dn.EndsWith(this.dn, StringComparison.OrdinalIgnoreCase);
				}
				break;
		}
		return false;
	}
}
