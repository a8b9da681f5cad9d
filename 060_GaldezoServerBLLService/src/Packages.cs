/*
 * Serves a zone's packages over REST, limited to those entitled to the current user ID and
 * RESTClient.REMOTEHOST. Both lookups read the zone's packages with the elevated context, then
 * keep only IDs returned by PackageEntitlements.Resolve and wrap each in a new Package.
 */
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Cache;
using System;
using System.Collections.Generic;


namespace Galdezo.Server.BLL.Service {

  [RestResource]
  public class Packages : EntityCollection<Guid, Package> {
    private readonly BLL.Zone parent;


    internal Packages(BLL.Zone parent) {
      this.parent = parent;
    }


    /// <summary>
    /// Returns null when the package is missing or its ID is not among the resolved entitlements.
    /// </summary>
    protected override Package Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default) {
      var package = parent.Packages.Get(context.Elevated, id, behavior, access);
      if (package != null)
        foreach (var pid in BLL.PackageEntitlements.Resolve(parent.ID, new [] { context.User.ID, 
                                                                            RESTClient.REMOTEHOST }))
          if (package.ID.Equals(pid))
            return new Package(package);

      return null;
    }


    protected override IEnumerable<Package> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default,
                                                 CacheAccess access = CacheAccess.Default) {
      // The set makes each membership check cheap and collapses duplicate IDs; as an iterator,
      // this resolution runs only when enumeration starts.
      var ids = new HashSet<Guid>(BLL.PackageEntitlements.Resolve(parent.ID,
                                                              new [] { context.User.ID,
                                                                       RESTClient.REMOTEHOST }));

      foreach (var package in parent.Packages.List(context.Elevated,
                                                   behavior, access))
        if (ids.Contains(package.ID))
          yield return new Package(package);
    }
  }
}
