/*
 * Wraps a workspace's stored tag and team records in entity objects that apply view, update and
 * delete authorization. WorkspaceTags builds a dictionary keyed by tag ID from the workspace's DAL
 * tag collection. ReplaceTags rewrites that collection under a lock and then assigns a freshly
 * built dictionary, so Get, List and EnumerateContentRefs read either the old set or the new one,
 * never a half-built one. WorkspaceTeam exposes a team's icon, name and description, resolves the
 * icon through the zone's content set, and commits by committing its owning workspace.
 */
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.Rest;
using Content = Galdezo.Agent.BLL.Content;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL;

public sealed class WorkspaceTag : WorkspaceLabel
{
    internal WorkspaceTag(Workspace workspace, DAL.WorkspaceTag tag)
        : base(workspace, tag)
    {
    }
}

public sealed class WorkspaceTags : EntitySet<Guid, WorkspaceTag>
{
    /// <summary>
    /// The set's owning workspace, returned as Parent and passed to every WorkspaceTag it builds.
    /// </summary>
    readonly Workspace myWorkspace;
    /// <summary>
    /// The workspace's own DAL tag list; ReplaceTags clears and refills it in place, so whoever
    /// holds this collection sees the replaced tags.
    /// </summary>
    readonly ICollection<DAL.WorkspaceTag> myTags;

    public override Entity Parent => myWorkspace;

    /// <summary>
    /// Serializes ReplaceTags calls; readers never take this lock.
    /// </summary>
    readonly object save = new object();
    /// <summary>
    /// Never modified after assignment, only replaced as a whole; volatile so lock-free readers
    /// pick up the newly assigned reference.
    /// </summary>
    volatile Dictionary<Guid, WorkspaceTag> Tags = new Dictionary<Guid, WorkspaceTag>();

    internal WorkspaceTags(Workspace workspace, ICollection<DAL.WorkspaceTag> tags)
    {
        myWorkspace = workspace;
        myTags = tags;

        Intialize(tags);
    }

    /// <summary>
    /// Updating the tag set as a whole is always refused; tags change only through ReplaceTags.
    /// </summary>
    protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
        if (action.Equals(BLL.Authorization.Update))
            return false;

        return base.IsAuthorized(environment, action);
    }

    void Intialize(ICollection<DAL.WorkspaceTag> tags)
    {
        // Filled completely before it is assigned to the field, so readers never see a partly
        // filled dictionary; a duplicate ID keeps the last record.
        var Tags = new Dictionary<Guid, WorkspaceTag>(tags.Count);

        foreach (var tag in tags)
            Tags[tag.ID] = new WorkspaceTag(myWorkspace, tag);

        this.Tags = Tags;
    }

    internal void ReplaceTags(ICollection<Tag> tags)
    {
        lock (save)
        {
            // Clearing first makes the input a full replacement: tags missing from it are dropped,
            // and an empty input leaves no tags.
            myTags.Clear();
            foreach (var me in tags)
            {
                var tag = new DAL.WorkspaceTag
                {
                    ID = me.ID,
                    Name = me.Name,
                    Icon = EntityRef.Create(me.Icon),
                    Color = me.Color,
                    Description = me.Description
                };

                myTags.Add(tag);
            }

            // Rebuilt inside the lock so two concurrent replacements cannot interleave their
            // clear, add and rebuild steps.
            Intialize(myTags);
        }
    }

    public override WorkspaceTag? Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        // An unknown ID returns null, while a known tag the caller may not view throws, so callers
        // can tell missing from forbidden; behavior and access are not used.
        if (!Tags.TryGetValue(id, out WorkspaceTag? tag))
            return null;

        if (!tag.Authorized(context, BLL.Authorization.View))
            throw new RestAccessDeniedException();

        return tag;
    }

    public override IEnumerable<WorkspaceTag> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        foreach (var tag in Tags.Values)
        {
            if (!tag.Authorized(context, BLL.Authorization.View))
                continue;

            yield return tag;
        }
    }

    /// <summary>
    /// Yields viewable tags whose ID is in the given collection, in dictionary order rather than
    /// input order; IDs with no tag are skipped silently.
    /// </summary>
    public IEnumerable<WorkspaceTag> List(EnvironmentContextToken context, ICollection<Guid> tags, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        foreach (var tag in List(context, behavior, access))
        {
            if (tags.Contains(tag.ID))
                yield return tag;
        }
    }

    /// <summary>
    /// Walks every tag without the view check that List applies, gathering each tag's icon
    /// references.
    /// </summary>
    internal IEnumerable<ContentRef> EnumerateContentRefs(ExecuteContext context, bool agent)
    {
        foreach (WorkspaceTag tag in Tags.Values)
        {
            foreach (var content in tag.GetIconRefs(context, agent))
                yield return content;
        }
    }
}

public sealed class WorkspaceTeam : Entity<Guid>
{
    readonly DAL.WorkspaceTeam data;
    readonly Workspace myWorkspace;

    /// <summary>
    /// Built once from the DAL icon at construction; GetContentRefs returns this reference, while
    /// Icon looks the content up again on every access.
    /// </summary>
    readonly ContentRef? icon;

    public override Guid ID => data.ID;

    [RestProperty]
    public Content? Icon => (myWorkspace.Parent as Zone)!.Contents.Get(EnvironmentContextToken.System, data.Icon);

    [RestProperty]
    public string? Name => data.Name;

    [RestProperty]
    public string? Description => data.Description;

    protected override AuthorizationType Authorization => AuthorizationType.Self;

    public override Entity? Parent => myWorkspace;

    internal WorkspaceTeam(Workspace workspace, DAL.WorkspaceTeam data)
    {
        myWorkspace = workspace;
        this.data = data;
        icon = EntityRef.Create(data.Icon);
    }

    /// <summary>
    /// When the zone is offline, update and delete are refused whatever the record's Updatable and
    /// Removable flags say.
    /// </summary>
    protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
        bool offline = this.Find<Zone>().Offline;

        if (action.Equals(BLL.Authorization.Update))
            return !offline && data.Updatable;

        if (action.Equals(BLL.Authorization.Delete))
            return !offline && data.Removable;

        return base.IsAuthorized(environment, action);
    }

    /// <summary>
    /// Returns zero or one reference; context and agent are not used.
    /// </summary>
    internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, bool agent)
    {
        if (icon is null)
            return Array.Empty<ContentRef>();

        return new ContentRef[] { icon };
    }

    /// <summary>
    /// A team is stored as part of its workspace, so committing it commits the whole workspace.
    /// </summary>
    public override void Commit(EnvironmentContextToken context)
    {
        myWorkspace.Commit(context);
    }
}
