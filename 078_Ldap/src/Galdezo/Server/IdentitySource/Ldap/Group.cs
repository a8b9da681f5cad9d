/*
 * Wraps a directory group as a read-only business group whose ID joins the provider name and a
 * lookup key. Every membership property calls the owning provider with that key when read, for
 * direct members, transitive members or the groups this group belongs to. Rename, describe, edit
 * and delete are refused. Adding and removing members is allowed only for identities of the same
 * provider.
 */
using Galdezo.ACL;
using Galdezo.Ldap;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.IdentitySource.Ldap
{
	public class Group : Galdezo.Server.BLL.Group
	{
		private readonly global::Galdezo.Ldap.Group group;
		private readonly Provider provider;

		private readonly string id, nativeId;
		public override string ID { get => id; }
		internal string LookupKey { get => nativeId; }

		public override string Name { get => group.Name; set => throw new NotSupportedException(); }
		public override string DisplayName { get => group.DisplayName; set => throw new NotSupportedException(); }

		public override IEntity Parent { get => provider; }

		public override string Description { get => group.Description; set => throw new NotSupportedException(); }

		public override IEnumerable<Identity> Members => provider.SearchIdentities(LookupKey, false);

		public override IEnumerable<Identity> TransitiveMembers => provider.SearchIdentities(LookupKey, true);

		public override IEnumerable<string> Users
		{
			get
			{
				// Walks transitive members and keeps only the IDs of directory users, so users in
				// nested groups are included and the groups themselves are skipped.
				foreach (var member in TransitiveMembers)
				{
					if (member is User user)
						yield return user.ID;
				}
			}
		}

		public override IEnumerable<Galdezo.Server.BLL.Group> MemberOf => provider.GetGroups(DirectoryObjectType.Group, LookupKey);

		public override IEnumerable<string> Memberships => provider.GetMembershipIds(DirectoryObjectType.Group, LookupKey);

		internal Group(Provider provider, global::Galdezo.Ldap.Group group)
		{
			this.provider = provider;
			this.group = group;
			// The lookup key is the group's ID as text when the provider's IDFormat is ID,
			// otherwise the group name. It is fixed at construction.
			nativeId = provider.IDFormat == IDProperty.ID ? this.group.ID.ToString() : this.group.Name;
			// The ID is the provider name, a colon and the lookup key. For example, provider
			// "corp" and key "Admins" give "corp:Admins". Interning makes equal IDs share one
			// string instance.
			id = string.Intern(provider.Name + ":" + LookupKey);
		}

		protected override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Edit and Delete are denied before the base check runs, so no environment can grant
			// them on a directory group.
			if (action.Equals(SystemAction.Edit) || action.Equals(SystemAction.Delete))
				return false;
			return base.IsAuthorized(environment, action);
		}

		void ChangeMembership(Identity identity, bool add)
		{
			// The member's native key comes from ObjectKey for directory users and from LookupKey
			// for directory groups. Business users or groups of other sources, and any other type,
			// raise a bad request.
			var nativeID = identity switch
			{
				User user => user.ObjectKey,
				Group groupIdentity => groupIdentity.LookupKey,
				Galdezo.Server.BLL.Group or Galdezo.Server.BLL.User => throw new RestBadRequestException("Could not modify membership of given identity type"),
				_ => throw new RestBadRequestException("Identity type not supported")
			};

			// Both parents are cast to Provider, so a member whose parent is not a Provider makes
			// the cast throw. A member of a different provider ID is rejected.
			if (((Provider)identity.Parent).ID != ((Provider)Parent).ID)
				throw new RestBadRequestException("Could not modify membership of given identity type");
			// Passes this group's key, the member's key and the add flag to the provider. A false
			// result becomes a bad request.
			if (provider.CreateAccount(LookupKey, nativeID, add))
				return;


			throw new RestBadRequestException("Could not modify membership");
		}

		public override void AddMember(Identity identity) => ChangeMembership(identity, true);

		public override void RemoveMember(Identity identity) => ChangeMembership(identity, false);
	}
}
