using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// implements a group
    /// </summary>
    public abstract class Group : Identity
    {
        /// <summary>
        /// type of the identity
        /// </summary>
        public override IdentityType Type => IdentityType.Group;

        /// <summary>
        /// description of the group
        /// </summary>
        [RestProperty]
        public virtual string Description
        {
            get => null;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// list of direct members of this group
        /// </summary>
        [RestProperty]
        public virtual IEnumerable<Identity> Members
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// all users, also through sub groups
        /// </summary>
        [RestProperty]
        public virtual IEnumerable<Identity> TransitiveMembers
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// list of users of this group and all its indirect members (members of dependents)
        /// </summary>
        public virtual IEnumerable<string> Users
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// loists of all the groups this group is an indirect member off
        /// </summary>
        [RestProperty]
        public virtual IEnumerable<Group> MemberOf
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// list of the identifiers for this group and all groups this identities is a member of (transitive)
        /// </summary>
        public virtual IEnumerable<string> Memberships
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// lists all Effective Packages which are available for this group and all groups the group is
        /// an indirect member of. The packages are filtered for the activation date to make sure, the packages which are already
        /// active only are returned
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override IEnumerable<EffectivePackage> GetEffectivePackages(RestRequestContext request)
        {
            var identities = new List<string> {ID};
            foreach (var membership in Memberships)
                identities.Add(membership);
            return GetEffectivePackages(request.Session as EnvironmentContext, identities.ToArray(), CacheBehavior.Valid);
        }

        /// <summary>
        /// add's an member to the group
        /// </summary>
        /// <param name="identity"></param>
        public virtual void AddMember(Identity identity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// removes a member from the group
        /// </summary>
        /// <param name="identity"></param>
        public virtual void RemoveMember(Identity identity)
        {
            throw new NotImplementedException();
        }
    }
}
