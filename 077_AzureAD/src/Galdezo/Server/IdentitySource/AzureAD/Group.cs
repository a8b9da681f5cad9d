/*
 * Wraps an Azure.Group as a BLL.Group that is read-only apart from membership changes. Getters
 * read from the wrapped Azure object, and member and membership queries go to the owning Provider
 * using the group's Azure ID. Every property setter throws NotImplementedException. AddMember and
 * RemoveMember both go through Write, which finds the Azure object ID of the given identity and
 * asks the provider to change membership.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.IdentitySource.AzureAD
{
    public class Group : BLL.Group
    {
        /// <summary>
        /// Internal so that Write on another Group instance can read this group's Azure ID when the
        /// group is being added or removed as a member.
        /// </summary>
        internal readonly Azure.Group AzureGroup;
        private readonly String       name;
        private readonly Provider     provider;
        private readonly String       qualifiedId;
        public override String        ID                                                                                                                  { get { return qualifiedId; } }
        public override String        Name                                                                                                                { get { return name; } set { throw new NotImplementedException(); } }
        public override String        DisplayName                                                                                                         { get { return AzureGroup.DisplayName; } set { throw new NotImplementedException(); } }
        public override BLL.IEntity   Parent                                                                                                              { get { return provider; } }
        public override String        Description                                                                                                         { get { return AzureGroup.Description; } set { throw new NotImplementedException(); } }
        public override IEnumerable<BLL.Identity> Members { get { return provider.GetGroupMembers(AzureGroup.ID, false); } }
        public override IEnumerable<BLL.Identity> TransitiveMembers { get { return provider.GetGroupMembers(AzureGroup.ID, true); } }

        /// <summary>
        /// Calls the provider with the same flag as TransitiveMembers, keeps only User entries and
        /// yields their qualified IDs, so nested Group entries are skipped.
        /// </summary>
        public override IEnumerable<String> Users
        {
            get
            {
                foreach(var i in provider.GetGroupMembers(AzureGroup.ID, true))
                    if(i is User)
                        yield return i.ID;
                yield break;
            }
        }

        public override IEnumerable<BLL.Group> MemberOf { get { return provider.GetMemberGroups(EntityType.Group, AzureGroup.ID); } }
        public override IEnumerable<String> Memberships { get { return provider.GetMembershipNames(EntityType.Group, AzureGroup.ID); } }

        internal Group(Provider provider, Azure.Group group)
        {
            this.provider = provider;
            this.AzureGroup = group;
            // The name is the Guid string, and the ID prefixes it with the provider name: a
            // provider named "aad" gives "aad@" followed by the Guid. String.Intern makes equal
            // IDs share one string instance.
            this.name = group.ID.ToString();
            this.qualifiedId = String.Intern(provider.Name + "@" + name);
        }

        /// <summary>
        /// Creating or deleting a group is always refused, whatever the environment; every other
        /// action gets the base class check.
        /// </summary>
        protected override Boolean IsAuthorized(BLL.EnvironmentContext environment, String action)
        {
            if(action.Equals("Create") || action.Equals("Delete"))
                return false;
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// The action flag picks the operation: true adds the identity to this group, false removes
        /// it. Only this provider's User and Group types have an Azure ID to pass on. Other BLL
        /// users or groups are rejected as unsupported, and any other identity is rejected as
        /// unrecognized.
        /// </summary>
        private void Write(BLL.Identity identity, Boolean action)
        {
            Guid id;
            var asuser = identity as User;
            if(asuser!=null)
                id = asuser.AzureUser.ID;
            else
            {
                var asgroup = identity as Group;
                if(asgroup!=null)
                    id = asgroup.AzureGroup.ID;
                else
                {
                    if((identity is BLL.Group) || (identity is BLL.User))
                        throw new RestBadRequestException("Identity type not supported by provider.");
                    throw new RestBadRequestException("Unrecognized Identity type.");
                }
            }

            // An identity of the right type that belongs to a different Provider instance is also
            // rejected, so membership is only changed between entities of the same provider.
            if(!(identity.Parent as Provider).ID.Equals((Parent as Provider).ID))
                throw new RestBadRequestException("Identity type not supported by provider.");
            // A false result from the provider call is reported to the REST caller as a bad
            // request.
            if(action)
            {
                if(!provider.AddGroupMember(AzureGroup.ID, id))
                    throw new RestBadRequestException("Wrong identity id.");
            }
            else
            {
                if(!provider.RemoveGroupMember(AzureGroup.ID, id))
                    throw new RestBadRequestException("Wrong identity id.");
            }
        }

        public override void AddMember(BLL.Identity identity)
        {
            Write(identity, true);
        }

        public override void RemoveMember(BLL.Identity identity)
        {
            Write(identity, false);
        }
    }
}
