/*
 * Links licenses to a package. Each link is a row of package ID and license ID, and there is one
 * collection instance per package. Listing reads the linked license IDs and resolves them through
 * the license set of the zone above the package. Add and Remove change only the link rows.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {
  public class PackageLicenses : EntityCollection<Guid,License> {
    private Guid package;

    /// <summary>
    /// Permission checks are made against the parent package, not against the individual licenses.
    /// </summary>
    protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

    internal static PackageLicenses GetInstance(Guid package) { return Singleton<Guid,PackageLicenses>.Instance(package,p => new PackageLicenses(p)); }

    public override IEntity Parent => Entities.Get<Package>(EnvironmentContext.Current?.Elevated,package,Galdezo.Cache.CacheBehavior.Default,Galdezo.Cache.CacheAccess.Read);

    private PackageLicenses(Guid package) { this.package = package; }

    public override void Add(EnvironmentContext context,License entity) {
      if (!Authorized(context,"write")) throw new RestAccessDeniedException();
      try {
        // A second link of the same license to the package is reported to the REST caller as a
        // duplicate resource.
        DAL.LicensePackages.Add(new DAL.LicensePackage { Parent = entity.ID,Package = package });
      } catch (DalException ex) {
        if (ex is DalDuplicateException) throw new RestDuplicateResourceException("license-already-added-to-package");
        throw;
      }
    }

    /// <summary>
    /// Only IDs come from the link rows. The license objects and their read checks come from the
    /// zone's license set.
    /// </summary>
    public override IEnumerable<License> List(EnvironmentContext context,Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default,Galdezo.Cache.CacheAccess access = default(Galdezo.Cache.CacheAccess)) { return Parent.Find<Zone>().Licenses.GetAll(context,global::System.Linq.Enumerable.Select(DAL.LicensePackages.ListLicenses(package,behavior),x => x.ID),behavior,access); }

    public override License Get(EnvironmentContext context,Guid id,Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default,Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Read) {
      // A linear scan over the listed licenses, returning null when the ID is not linked or not
      // visible.
      foreach (var license in List(context,behavior,access)) if (license.ID.Equals(id)) return license;
      return null;
    }

    public override void Remove(EnvironmentContext context,License entity) {
      if (!Authorized(context,"unlink")) throw new RestAccessDeniedException();
      // Deletes the link row matched by license and package ID.
      DAL.LicensePackages.Remove(new DAL.LicensePackage { Parent = entity.ID,Package = package });
    }
  }
}
