/*
 * Abstract REST view of a Package that belongs to a person's workspace or to a team. Its ID, name,
 * icon and archive or deletion state are read from, and written to, the wrapped package. It adds
 * clone, move and delete actions. Clone copies the package's development snapshot into a new
 * package. Move re-parents the package to a workspace team. Delete is authorised here and then
 * performed with elevated rights.
 */
using System;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {
  public abstract class PersonalPackage : Entity<Guid>,IEntityName,IEntityIcon,IEntityArchive {
    protected readonly Package package;

    protected internal override AuthorizationType Authorization => AuthorizationType.Self;

    /// <summary>
    /// For a team-owned package the effective authorization is taken at the parent level.
    /// </summary>
    protected internal override EffectiveDepth AuthorizationDepth => Parent is Team ? EffectiveDepth.Parent : base.AuthorizationDepth;
    [RestProperty]
    public override Guid ID => package.ID;

    [RestProperty]
    public virtual PersonalPackageType Type => PersonalPackageType.Unknown;

    [RestProperty]
    public Content Icon { get { return package.Icon; } set { package.Icon = value; } }

    [RestProperty(Required = true,Nullable = false,Searchable = true)]
    public string Name { get { return package.Name; } set { package.Name = value; } }

    public override IEntity Parent => package.Parent;

    /// <summary>
    /// Writes the package's parent field directly. Nothing is committed until the package itself is
    /// committed.
    /// </summary>
    internal Guid TeamID { get { return package.parent; } set { package.parent = value; } }

    internal Package Package => package;

    [RestProperty]
    public bool Archived => package.Archived;
    [RestProperty]
    public DateTime? DeletedAt => package.DeletedAt;
    [RestProperty]
    public Identity DeletedBy => package.DeletedBy;
    [RestProperty]
    public IdentityRef DeletedByRef => package.DeletedByRef;

    protected PersonalPackage(Package package) { this.package = package; }

    [RestOperation(Type = RestOperationKind.Action)]
    public Package Clone(RestRequestContext request,string name)
    {
      EnvironmentContext context = request.Session as EnvironmentContext;
      if (string.IsNullOrWhiteSpace(name)) throw new RestBadRequestException("invalid-name");
      Zone zone = this.Find<Zone>();
      if (zone == null) throw new RestBadRequestException("team-not-found");
      // Clone permission is checked on the zone for the Package type, not on this package.
      if (!context.Authorized(zone,typeof(Package),"clone")) throw new RestAccessDeniedException();
      // Only the development-stage snapshot can be cloned. Without one the request fails.
      PackageSnapshot snapshot = package.Snapshots.Get(PackageEntitlementStage.Development);
      if (snapshot == null) throw new RestBadRequestException("no-packaged-snapshot-found");
      // Packages whose Type is "package" get the package snapshot kind, and every other type gets
      // the variant kind.
      return snapshot.CloneAsPackage(name,PackageEntitlementStage.Development,zone.ID,context?.User.ID,package.Type == "package" ? "package-package-snapshot" : "variant-package-snapshot");
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public void Move(RestRequestContext context,WorkspaceTeam team)
    {
      if (team == null) throw new RestBadRequestException("team-not-found");
      IEntity parent = Parent;
      // A package in a workspace can move to any team. A package in a team is left unchanged when
      // the target is that same team. Any other parent is rejected.
      if (!(parent is Workspace)) {
        Team current = parent as Team;
        if (current != null) {
          if (team.ID.Equals(current.ID)) return;
        } else throw new RestBadRequestException("parent-not-found");
      }
      package.parent = team.ID;
      package.Commit();
    }

    protected override void InternalDelete(EnvironmentContext context)
    {
      // The caller's own rights are checked first. The deletion itself then runs under the
      // elevated context.
      if (!Authorized(context,"delete")) throw new RestAccessDeniedException();
      package.Delete(context.Elevated);
    }
  }
}
