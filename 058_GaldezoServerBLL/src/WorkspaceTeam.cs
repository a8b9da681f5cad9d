/*
 * Presents a DAL Team as a workspace-scoped REST entity. Name, description, icon and packages are
 * forwarded to the wrapped Team, and permissions go through a WorkspaceTeamPermissions set bound
 * to this object. The workspace id is kept separately and used only to resolve the parent.
 * Committing a newly constructed team also makes the committing user its Owner. Deleting removes
 * only that user's membership unless theirs is the sole permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
namespace Galdezo.Server.BLL;

public class WorkspaceTeam : Entity<Guid>
{
    /// <summary>
    /// True only for teams built with the public constructor and until their first commit; it
    /// selects Create over Update and triggers owner assignment.
    /// </summary>
    private bool inserted;
    private Guid workspace;
    protected readonly Team team;
    private readonly WorkspaceTeamPermissions permissions;

    protected internal override AuthorizationType Authorization => AuthorizationType.Self;

    [ RestProperty ]
    public override Guid ID => team.ID;

    [ RestProperty ]
    public Content Icon
    {
        get => team.Icon;
        set => team.Icon = value;
    }

    [ RestProperty( Required = true, Nullable = false, Searchable = true ) ]
    public string Name
    {
        get => team.Name;
        set => team.Name = value;
    }

    [ RestProperty( Searchable = true ) ]
    public string Description
    {
        get => team.Description;
        set => team.Description = value;
    }

    [ RestProperty ]
    public PersonalPackages Packages => team.Packages;
        
    [RestProperty]
    public WorkspaceTeamPermissions Permissions => permissions;

    public override IEntity Parent => Entities.Get<Workspace>( EnvironmentContext.Current?.Elevated, workspace );

    internal Guid WorkspaceID
    {
        get => workspace;
        set => workspace = value;
    }

    internal Guid TeamID
    {
        // Stored on the Team record, whereas WorkspaceID lives only in this object.
        get => team.ParentID;
        set => team.ParentID = value;
    }

    internal Team Team => team;
        
    public WorkspaceTeam()
    {
        inserted = true;
        team = new();
            
        permissions = new( this );
    }

    internal WorkspaceTeam( Guid workspace, Team team )
    {
        this.workspace = workspace;    
        this.team      = team;
            
        permissions = new( this );
    }

    protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
    {
        // Read first needs the environment to authorize the wrapped Team itself at Self depth,
        // then still passes through the base check.
        if( action.Equals( "Read" ) )
        {
            if( !environment.Authorized( team, typeof( WorkspaceTeam ), EffectiveDepth.Self, action ) ) return false;
        }

        if( action.Equals( "Self" ) )
        {
            User user = environment.User;

            if( user != null )
            {
                // The cache is bypassed when no cache scope is active or the active one bypasses;
                // otherwise a Fresh read is used. Membership is matched on permission ID against
                // user ID, ignoring case.
                foreach( TeamPermission permission in team.Permissions.List( environment.Elevated, CacheScope.Current is null or { Behavior: CacheBehavior.Bypass } ? CacheBehavior.Bypass : CacheBehavior.Fresh ) )
                {
                    if( permission.ID.Equals( user.ID, StringComparison.OrdinalIgnoreCase ) ) return base.IsAuthorized( environment, action );
                }
            }

            return false;
        }

        return base.IsAuthorized( environment, action );
    }

    protected override void InternalCommit( EnvironmentContext context )
    {
        if( !Authorized( context, inserted ? "Create" : "Update" ) ) throw new RestAccessDeniedException();

        Team t = team;

        t.Commit( context.Elevated );

        if( !inserted ) return;

        inserted = false;

        // A new team committed without a user gets no owner: it is deleted again and the commit
        // fails with InvalidOperationException.
        if( context.User != null )
        {
            team.Permissions.Add( context.Elevated, new()
                                                    {
                                                        Identity  = context.User,
                                                        Privilege = TeamPrivilege.Owner
                                                    } );

            return;
        }

        team.Delete( context.Elevated );

        throw new InvalidOperationException( "Infinite loop detected" );
    }

    protected override void InternalDelete( EnvironmentContext context )
    {
        if( !Authorized( context, "Delete" ) ) throw new RestAccessDeniedException();

        if( context.User == null ) throw new RestAccessDeniedException();

        // Read with cache bypass and materialized so Count covers all members. With three members
        // the caller's own permission is deleted and the team stays. As the sole member, the
        // caller's delete removes the whole team. A caller with no permission changes nothing.
        List<TeamPermission> permissions = team.Permissions.List( context.Elevated, CacheBehavior.Bypass, CacheAccess.Read ).ToList();
           
        foreach( TeamPermission permission in permissions )
        {
            if( permission.ID.Equals( context.User.ID, StringComparison.OrdinalIgnoreCase ) )
            {
                if( permissions.Count == 1 ) team.Delete( context.Elevated );
                else permission.Delete( context.Elevated );
                return;
            }
        }
    }
}
