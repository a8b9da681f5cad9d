/*
 * Presents a workspace's categories filtered to a fixed set of IDs. Get and List both delegate to
 * the workspace's own category collection, but only for IDs in that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
  public sealed class EntityCategories: EntityCollection<Guid, WorkspaceCategory>
  {
    private readonly Workspace mWorkspace;
    private readonly HashSet<Guid> mParentCategories;

    public override Entity Parent => mWorkspace;

    public EntityCategories( Workspace parent, ICollection<Guid> data )
    {
      mWorkspace = parent;
      // Copies the IDs into a set, so duplicates collapse and later changes to the passed
      // collection are not seen.
      mParentCategories = new HashSet<Guid>( data );
    }

    protected internal override bool IsAuthorized( EnvironmentContextToken environment, string action )
    {
      // PATCH and MY are always refused here; other actions use the base rule.
      if ( action.Equals( "PATCH" ) || action.Equals( "MY" ) )
        return false;

      return base.IsAuthorized( environment, action );
    }

    public override WorkspaceCategory Get( EnvironmentContextToken context, Guid id, Cache.CacheBehavior behavior = default, Cache.CacheAccess access = default )
    {
      // An ID outside the set returns null without asking the workspace.
      if ( !mParentCategories.Contains( id ) )
        return null;

      return mWorkspace.Categories.Get( context, id, behavior, access );
    }

    public override IEnumerable<WorkspaceCategory> List( EnvironmentContextToken context, Cache.CacheBehavior behavior = default, Cache.CacheAccess access = default )
    {
      return mWorkspace.Categories.List( context, mParentCategories, behavior, access );
    }
  }
}
