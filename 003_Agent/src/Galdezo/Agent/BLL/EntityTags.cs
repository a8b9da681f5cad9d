/*
 * Presents a workspace's tags as a read-only collection that hides a fixed set of tag IDs. Get and
 * List delegate to the parent workspace's Tags; Get returns null for a hidden ID, and List passes
 * the hidden set along.
 */
using System.Linq;
using System.Collections.Generic;
using Galdezo.Agent.DAL;
using Galdezo.Rest;
using Galdezo.Cache;

namespace Galdezo.Agent.BLL
{
  public sealed class EntityTags : EntityCollection<System.Guid, WorkspaceTag>
  {
    readonly Workspace parent;
    readonly HashSet<System.Guid> exception;

    public override Entity Parent => parent;

    public EntityTags(Workspace parent, ICollection<System.Guid> data)
    {
      this.parent = parent;
      // The IDs are copied into a HashSet, so duplicates collapse, later changes to the caller's
      // collection have no effect here, and lookups in Get take constant time.
      this.exception = new HashSet<System.Guid>(data);
    }

    protected internal override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
      // Deleting and modifying are always refused; the comparison is ordinal and case-sensitive.
      if (action.Equals("delete") || action.Equals("modify")) return false;
      return base.IsAuthorized(environment, action);
    }

    public override WorkspaceTag Get(EnvironmentContextToken context, System.Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      if (exception.Contains(id))
        return null;

      return parent.Tags.Get(context, id, behavior, access);
    }

    public override IEnumerable<WorkspaceTag> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      return parent.Tags.List(context, exception, behavior, access);
    }
  }
}
