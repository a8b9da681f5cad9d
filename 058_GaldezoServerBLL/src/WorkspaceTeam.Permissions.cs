/*
 * Lets a workspace team's member permissions be read and edited over REST. WorkspaceTeamPermission
 * wraps a TeamPermission record and its owning WorkspaceTeam. It maps REST properties onto the
 * record and sends commits and deletes to it with the elevated context. Authorization goes to the
 * parent team, with extra checks on insert and update. WorkspaceTeamPermissions reads through the
 * wrapped team's Team and wraps each record; Add attaches a new permission to its team before
 * committing it.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
namespace Galdezo.Server.BLL;

public class WorkspaceTeamPermission : Entity<string>
{
    private WorkspaceTeam team;
    protected readonly TeamPermission permission;

    protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

    [ RestProperty ]
    public override string ID => permission.ID;

    [ RestProperty( Required = true, Nullable = false, Access = RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Modify ) ]
    public Contact Identity
    {
        // Write-only: only the contact's ID is kept on the record.
        set => permission.IdentityID = value.ID;
    }

    [ RestProperty( Searchable = true ) ]
    public IdentityRef IdentityRef => IdentityRef.Get( EnvironmentContext.System, permission.ID );

    [ RestProperty( Required = true ) ]
    public TeamPrivilege Privilege
    {
        get => permission.Privilege;
        set => permission.Privilege = value;
    }

    public override IEntity Parent => team;

    internal WorkspaceTeam Team
    {
        get => team;
        // The record's ParentID is taken from the new team before the reference is stored, so a
        // null team fails before any field changes.
        set
        {
            permission.ParentID = value.ID;
            team                = value;
        }
    }

    /// <summary>
    /// Used for new permissions: the record is fresh and Team stays null until
    /// WorkspaceTeamPermissions.Add sets it.
    /// </summary>
    public WorkspaceTeamPermission()
    {
        permission = new();
    }

    internal WorkspaceTeamPermission( WorkspaceTeam team, TeamPermission permission )
    {
        this.team       = team;
        this.permission = permission;
    }

    protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
    {
        // Inserts and updates are refused when the acting user's ID equals this permission's ID,
        // or when the identity cannot be resolved or is not a user; only otherwise does the
        // parent-based check run.
        if( action.Equals( "Insert" ) || action.Equals( "Update" ) )
        {
            User user = environment.User;

            if( user != null && user.ID.Equals( ID ) ) return false;

            IdentityRef identity = IdentityRef;

            if( identity == null || identity.Type != IdentityType.User ) return false;
        }

        return base.IsAuthorized( environment, action );
    }

    protected override void InternalCommit( EnvironmentContext context )
    {
        // New and existing permissions alike are checked against Update here.
        if( !Authorized( context, "Update" ) ) throw new RestAccessDeniedException();

        permission.Commit( context.Elevated );
    }

    protected override void InternalDelete( EnvironmentContext context )
    {
        if( !Authorized( context, "Delete" ) ) throw new RestAccessDeniedException();

        permission.Delete( context.Elevated );
    }
}

public class WorkspaceTeamPermissions : EntitySet<string, WorkspaceTeamPermission>, IRestEntitySet
{
    private readonly WorkspaceTeam team;

    protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
        
    protected override IEntity Parent => team;

    internal WorkspaceTeamPermissions( WorkspaceTeam team )
    {
        this.team       = team;
    }

    public override void Add( EnvironmentContext context, WorkspaceTeamPermission entity )
    {
        // A permission already attached to a team is rejected, so Add never re-parents an entity.
        if( entity.Team != null ) throw new ArgumentException( "Already contains team", nameof( entity ) );
        entity.Team = team;
        entity.Commit( context );
    }

    public override WorkspaceTeamPermission Get( EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access )
    {
        Team team = this.team.Team;
        if( team == null ) return null;

        TeamPermission permission = team.Permissions.Get( context, id, behavior, access );
        if( permission == null ) return null;

        var p = new WorkspaceTeamPermission( this.team, permission );

        // Get throws on a forbidden permission, while List checks List rather than Read and
        // silently skips it.
        if( !p.Authorized( context, "Read" ) ) throw new RestAccessDeniedException();
        return p;
    }

    public override IEnumerable<WorkspaceTeamPermission> List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default )
    {
        Team team = this.team.Team;
        if( team == null ) yield break;
        foreach( TeamPermission permission in team.Permissions.List( context, behavior, access ) )
        {
            var p = new WorkspaceTeamPermission( this.team, permission );

            if( !p.Authorized( context, "List" ) ) continue;
            yield return p;
        }
    }
}
