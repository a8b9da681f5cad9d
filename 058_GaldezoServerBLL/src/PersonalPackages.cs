/*
 * Serves one owner's Path and Uri personal packages as entities, with a collection obtained per
 * owner ID. Packages are fetched under the elevated context, restricted to those two types and
 * wrapped in the matching subclass. Each is then authorized against the caller's context. Adding
 * binds a new package to the owner and commits it.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
namespace Galdezo.Server.BLL
{
    /// <summary>
    ///     Collection of personal packages.
    /// </summary>
    public class PersonalPackages : EntitySetArchive<Guid, PersonalPackage>
    {
        private readonly EntityRef owner;
        private readonly Packages  packages;
        private static readonly HashSet<String> packageTypes = new HashSet<String>{DAL.PackageType.Path, DAL.PackageType.Uri};
        private PersonalPackages(EntityRef token):base()
        {
            owner = token; packages = Packages.Instance(owner.ID);
        }
        /// <summary>
        /// Obtained by owner ID through Singleton, with the private constructor as the factory.
        /// </summary>
        internal static PersonalPackages ForOwner(EntityRef token)   => Singleton<Guid, PersonalPackages>.Instance(token.ID, id => new PersonalPackages(token));
        /// <summary>
        /// Team owners resolve authorization at the parent depth; other owners use the base depth.
        /// </summary>
        protected internal override EffectiveDepth AuthorizationDepth => (owner.Type == EntityType.Team) ? EffectiveDepth.Parent : base.AuthorizationDepth;
        protected override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, owner.ID, CacheBehavior.Default, CacheAccess.Read);

        public override void Add(EnvironmentContext context, PersonalPackage entity)
        {
            // Only an exact base PersonalPackage is rejected, and any subclass passes; the TeamID
            // must be empty and is set to the owner before the commit.
            if (entity.GetType() == typeof(PersonalPackage)) throw new ArgumentException("Instantiate a specific personal package class, such as PersonalPackage{Uri|Path}", nameof(entity));
            if (!entity.TeamID.Equals(Guid.Empty))                      throw new ArgumentException("Invalid ID value specified", nameof(entity));
                                                                    entity.TeamID = owner.ID;
                                                                    entity.Commit(context);
        }

        private PersonalPackage Create(Package package)
        {
            // A null package or any type other than Path and Uri gives null.
            switch (package?.Type)
            {
                case DAL.PackageType.Path: return new PersonalPackagePath(package);
                case DAL.PackageType.Uri : return new PersonalPackageUri (package);
            }
            return null;
        }
        public override PersonalPackage   Get(EnvironmentContext context, Guid id, Boolean archived, CacheBehavior behavior, CacheAccess access)
        {
            Package package = packages.Get((context.Elevated), packageTypes, id, archived, behavior, access);
            if (package                        == null) return null;
            PersonalPackage entity = Create(package);
            // Get throws when retrieval is refused, while List below skips packages the caller may
            // not list.
            if (!entity.Authorized(context, AuthorizationOperationType.Retrieve)) throw new RestAccessDeniedException();
            return            entity;
        }
        public override IEnumerable<PersonalPackage> List(EnvironmentContext context, Boolean archived, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Results are yielded lazily, so loading and authorization happen only as the caller
            // enumerates.
            foreach (Package package in packages.List(context.Elevated, packageTypes, archived, behavior, access))
            {
                PersonalPackage entity = Create(package);
                if (entity != null && entity.Authorized(context, AuthorizationOperationType.List))
                    yield return  entity;
            }
        }
    }
}
