/*
 * Exposes a workspace's tags as a read-only entity set. Both lookup paths pull tags from the
 * current zone and keep only those of workspace type. Each one is wrapped in a WorkspaceTag whose
 * parent is the owning workspace, and read access is checked per tag. Instances come from
 * Get(Guid), keyed by the workspace id.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
namespace Galdezo.Server.BLL;

public class WorkspaceTags : EntitySet<Guid, WorkspaceTag>
{
    private readonly Guid workspace;

    /// <summary>
    /// Resolved on every access through the current environment's elevated context; when no
    /// environment is current, null is passed as the context.
    /// </summary>
    protected override IEntity Parent => Entities.Get<Workspace>( EnvironmentContext.Current?.Elevated, workspace );

    private WorkspaceTags( Guid workspace )
    {
        this.workspace = workspace;
    }

    /// <summary>
    /// Every action other than Read is refused before the base check runs, so inserts, updates and
    /// deletes through this set are denied.
    /// </summary>
    protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
    {
        return action.Equals( "Read" ) && 
               base.IsAuthorized( environment, action );
    }
        
    internal static WorkspaceTags Get( Guid workspace )
    {
        return Singleton<Guid, WorkspaceTags>.Instance( workspace, c => new WorkspaceTags( c ) );
    }

    public override WorkspaceTag Get( EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access )
    {
        // The behavior and access arguments are ignored; the zone lookup always asks for a Fresh
        // read.
        Tag tag = context.Zone.Tags.Get( context.Elevated, id, CacheBehavior.Fresh );

        if( tag == null || tag.Type != TagType.Workspace ) return null;

        var t = new WorkspaceTag( Parent as Entity<Guid>, tag );

        if( !t.Authorized( context, "Read" ) ) throw new RestAccessDeniedException();
        return t;
    }

    public override IEnumerable<WorkspaceTag> List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default )
    {
        var parent = Parent as Entity<Guid>;

        foreach( Tag tag in context.Zone.Tags.List( context.Elevated, CacheBehavior.Fresh ) )
        {
            if( tag.Type != TagType.Workspace ) continue;
            var t = new WorkspaceTag( parent, tag );

            // Unlike Get, which throws for a forbidden tag, List just leaves it out.
            if( !t.Authorized( context, "Read" ) ) continue;
            yield return t;
        }
    }
}
