/*
 * Keeps a workspace's teams as a source collection of data records plus a dictionary snapshot of
 * wrapped teams keyed by ID. ReplaceTeams rewrites the source from API team records under a lock
 * and then rebuilds the snapshot. Get, List and GetContentRefs read whichever snapshot is current,
 * without locking.
 */
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Rest;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL;

public sealed class WorkspaceTeams : EntitySet<Guid, WorkspaceTeam>
{
    private readonly Workspace _parent;

    private readonly ICollection<Galdezo.Agent.DAL.WorkspaceTeam> _source;

    private readonly object _sync = new();

    /// <summary>
    /// A thread safe copy of the source
    /// </summary>
    private volatile Dictionary<Guid, WorkspaceTeam> _data = new();

    internal WorkspaceTeams(Workspace parent, ICollection<Galdezo.Agent.DAL.WorkspaceTeam> source)
    {
        _parent = parent;
        _source = source;
        Update(source);
    }

    public override Entity Parent => _parent;

    /// <summary>
    /// The set itself refuses the Get action outright, and every other action falls through to the
    /// base check.
    /// </summary>
    protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
        if (action.Equals(nameof(Get)))
        {
            return false;
        }

        return base.IsAuthorized(environment, action);
    }

    private void Update(ICollection<Galdezo.Agent.DAL.WorkspaceTeam> teams)
    {
        // A fresh dictionary is filled and then swapped in by a single reference write, so readers
        // never see a half-built map. If two records share an ID, the later one wins.
        var data = new Dictionary<Guid, WorkspaceTeam>(teams.Count);

        foreach (var data_team in teams)
        {
            data[data_team.ID] = new WorkspaceTeam(_parent, data_team);
        }

        _data = data;
    }

    internal void ReplaceTeams(ICollection<Galdezo.API.ServerAgent.V1.Team> teams)
    {
        lock (_sync)
        {
            // Clearing and refilling keeps _source the same object that was passed to the
            // constructor. The lock stops two replacements from interleaving.
            _source.Clear();

            foreach (var team in teams)
            {
                var data_team = new Galdezo.Agent.DAL.WorkspaceTeam
                {
                    ID = team.ID,
                    Name = team.Name,
                    Icon = EntityRef.Create(team.Icon),
                    Description = team.Description,
                    Updatable = team.Updatable,
                    Removable = team.Removable,
                };

                _source.Add(data_team);
            }

            Update(_source);
        }
    }

    public override WorkspaceTeam? Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
    {
        // An unknown ID yields null, whereas a known team that fails its check throws.
        if (!_data.TryGetValue(id, out var entity))
        {
            return null;
        }

        if (!entity.Authorized(context, nameof(Get)))
        {
            throw new RestAccessDeniedException();
        }

        return entity;
    }

    public override IEnumerable<WorkspaceTeam> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
    {
        foreach (var team in _data.Values)
        {
            // Teams failing the check are skipped silently rather than raising an error.
            if (!team.Authorized(context, nameof(List)))
            {
                continue;
            }

            yield return team;
        }
    }

    internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, bool entries)
    {
        // Refs are gathered from every team in the snapshot with no authorization filter.
        foreach (var entity in _data.Values)
        {
            foreach (var id in entity.GetContentRefs(context, entries))
            {
                yield return id;
            }
        }
    }
}
