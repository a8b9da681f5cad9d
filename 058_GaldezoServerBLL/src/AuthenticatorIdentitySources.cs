/*
 * Lists the identity sources linked to one authenticator. There is one instance per authenticator
 * ID, shared through Common.Singleton. Link records come from DAL.IdentitySourceAuthenticators and
 * are turned into shared business objects by a static cache. Each object returned must pass a
 * permission check, and a failed check throws.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class AuthenticatorIdentitySources : EntitySet<Guid, IdentitySourceAuthenticator>
    {
        /// <summary>
        /// The only link records this set returns are those whose Authenticator field equals this
        /// ID.
        /// </summary>
        private readonly Guid authenticatorID;

        /// <summary>
        /// One cache for all instances, so every authenticator's set hands out the same object for
        /// the same record.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.IdentitySourceAuthenticator, IdentitySourceAuthenticator> cache = new EntityCache<Guid, DAL.IdentitySourceAuthenticator, IdentitySourceAuthenticator>(14400, 8);

        #region EntitySet
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        internal static AuthenticatorIdentitySources Instance(Guid authenticatorID) => Common.Singleton<Guid, AuthenticatorIdentitySources>.Instance(authenticatorID, (Guid id) => new AuthenticatorIdentitySources(id));
        protected override IEntity Parent => Entities.Get<Authenticator>(EnvironmentContext.Current?.Elevated, authenticatorID, CacheBehavior.Valid, CacheAccess.Read);
        #endregion

        private AuthenticatorIdentitySources(Guid authenticatorID) => this.authenticatorID = authenticatorID;

        public override IdentitySourceAuthenticator Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // A record that exists but belongs to another authenticator gives null, the same
            // result as a missing record, not an access error.
            if (DAL.IdentitySourceAuthenticators.Get(id, behavior, access) is DAL.IdentitySourceAuthenticator dataObject && dataObject.Authenticator.Equals(authenticatorID))
            {
                var cachedObject = cache.Get(dataObject);
                if (!cachedObject.Authorized(context, "authenticator.read"))
                    throw new RestAccessDeniedException();
                return cachedObject;
            }
            return null;
        }

        /// <summary>
        /// Looks up a link by parent ID with no authenticator filter, and checks the permission
        /// against EnvironmentContext.Current rather than a context passed in. Returns null when
        /// nothing is found.
        /// </summary>
        public static IdentitySourceAuthenticator Get2(Guid parent, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            if (cache.Get(DAL.IdentitySourceAuthenticators.GetByParent(parent, behavior, access)) is IdentitySourceAuthenticator cachedObject)
            {
                if (!cachedObject.Authorized(EnvironmentContext.Current, "authenticator.identitysource.get2"))
                    throw new RestAccessDeniedException();
                return cachedObject;
            }
            return null;
        }

        public override IEnumerable<IdentitySourceAuthenticator> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Records the caller may not read under "authenticator.identitysource.read" are left
            // out of the result; they do not cause an error.
            foreach (var identitySource in Authorized(context, "authenticator.identitysource.read", cache.List(DAL.IdentitySourceAuthenticators.List(authenticatorID, behavior, access))))
                yield return identitySource;
        }
    }
}
