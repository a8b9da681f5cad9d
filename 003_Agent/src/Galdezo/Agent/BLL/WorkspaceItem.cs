using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Galdezo.Agent.Shared;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Agent.BLL;

public sealed class WorkspaceItem : Entity<string>
{
    private readonly DAL.WorkspaceItem _entity;

    private readonly ContentRef? _iconRef;

    private readonly Workspace _parent;
    private bool _enabled = true;

    internal WorkspaceItem(Workspace parent, DAL.WorkspaceItem item)
    {
        _parent = parent;
        _entity = item;
        _iconRef = EntityRef.Create(item.Icon);
        InitializeNonScalarProperties();
    }

    public override string ID => _entity.ID;

    /// <summary>
    ///     Gets or sets a value indicating whether this workspace item is enabled.
    /// </summary>
    [RestProperty]
    public bool Enabled
    {
        get => _enabled && (_entity.Offline || !Find<Zone>().Offline);
        internal set => _enabled = value;
    }

    public override Entity? Parent => _parent;

    protected override AuthorizationType Authorization => AuthorizationType.Self;

    /// <summary>
    ///     Gets the name of the icon.
    /// </summary>
    [RestProperty]
    public Content? Icon => (_parent.Parent as Zone)!.Contents.Get(EnvironmentContextToken.System, _iconRef);

    /// <summary>
    ///     Gets the name of the item.
    /// </summary>
    [RestProperty(Searchable = true)]
    public string Name => _entity.Name;

    /// <summary>
    ///     Gets the type of the item.
    /// </summary>
    [RestProperty]
    public string Type => _entity.Type;

    /// <summary>
    ///     Gets the display name of the item, group or subgroup.
    /// </summary>
    [RestProperty(Searchable = true)]
    public string DisplayName => _entity.AlternativeName ?? _entity.Name;

    /// <summary>
    ///     Gets the short description of the item, group or subgroup.
    /// </summary>
    [RestProperty(Searchable = true)]
    public string? Excerpt => _entity.Excerpt;

    /// <summary>
    ///     Gets the long description of the item, group or subgroup.
    /// </summary>
    [RestProperty(Searchable = true)]
    public string? Description => _entity.Description;

    /// <summary>
    ///     Gets the alternative name for the item, group or subgroup.
    /// </summary>
    [RestProperty(Searchable = true)]
    public string? AlternativeName => _entity.AlternativeName;

    /// <summary>
    ///     Gets a value indicating whether the launch of this workspace item opens a web page.
    /// </summary>
    [RestProperty]
    public bool Web => _entity.Web;

    /// <summary>
    ///     Gets a value indicating whether this workspace item is considered new.
    /// </summary>
    [RestProperty]
    public bool New => _entity.New;

    /// <summary>
    ///     Gets a value indicating whether this workspace item is repairable.
    /// </summary>
    [RestProperty]
    public bool Repairable { get; internal set; }

    /// <summary>
    ///     Gets a value indicating whether this workspace item is installed.
    /// </summary>
    [RestProperty]
    public bool Installed { get; internal set; }

    /// <summary>
    ///     Gets the installation status of this workspace item.
    /// </summary>
    [RestProperty]
    public PackageStatus Status { get; internal set; } = PackageStatus.NotInstalled;

    /// <summary>
    ///     Gets a value indicating whether this workspace item is running.
    /// </summary>
    [RestProperty]
    public WorkspaceItemState State => WorkspaceItemState.Active;

    /// <summary>
    ///     Gets a value indicating whether this workspace item should restart applications before installing.
    /// </summary>
    [RestProperty]
    public bool AutoLaunch => _entity.AutoLaunch;

    /// <summary>
    ///     Gets a value indicating whether this workspace item is marked as favorite item.
    /// </summary>
    [RestProperty]
    public bool Favorite => _entity.Favorite;

    /// <summary>
    ///     Gets the optional position of the current workspace item, which is used when sorting workspace item.
    /// </summary>
    [RestProperty]
    public int Position => _entity.Position;

    /// <summary>
    ///     Gets the number of times an application has been launched.
    /// </summary>
    [RestProperty]
    public int LaunchCount => _entity.LaunchCount;

    /// <summary>
    ///     Gets the date the application was last launched.
    /// </summary>
    [RestProperty]
    public DateTime? LastLaunch => _entity.LastLaunch;

    /// <summary>
    ///     Gets the name of the nested collection, which is used to filter items that are assigned to a category.
    /// </summary>
    [RestProperty]
    public string? Collection => _entity.Collection;

    /// <summary>
    ///     Gets the currently executing task.
    /// </summary>
    [RestProperty]
    public Task? Task => Find<Zone>().PackageSet!.Get(_entity.Package.ID)?.GetExecuteTasks(EnvironmentContextToken.Current, false).FirstOrDefault();

    /// <summary>
    ///     Gets the package associated with the current workspace item.
    /// </summary>
    [RestProperty]
    public EntityRef Package { get; private set; }

    /// <summary>
    ///     Gets the source the associated with the get the package, source might be null if no source applies.
    /// </summary>
    [RestProperty]
    public EntityRef? Source { get; private set; }

    /// <summary>
    ///     Gets the snapshot of the workspace currently has in its nodes.
    /// </summary>
    [RestProperty]
    public WorkspaceItemSnapshot Snapshot { get; private set; } = null!;

    /// <summary>
    ///     Gets the average star rating of the workspace item.
    /// </summary>
    [RestProperty]
    public WorkspaceItemRating? Rating { get; private set; }

    /// <summary>
    ///     Gets the location, in which a workspace item is visible.
    /// </summary>
    [RestProperty]
    public WorkspaceItemIcons Icons { get; private set; } = null!;

    /// <summary>
    ///     Gets a collection of tags of this entity.
    /// </summary>
    [RestProperty]
    public EntityTags Tags { get; private set; }

    /// <summary>
    ///     Gets a collection of categories of this entity.
    /// </summary>
    [RestProperty]
    public EntityCategories Categories { get; private set; }

    private void InitializeNonScalarProperties()
    {
        Package = new EntityRef(_entity.Package);
        Source = new EntityRef(_entity.Source);
        Snapshot = new WorkspaceItemSnapshot(_entity);

        Rating = new WorkspaceItemRating(_entity);
        Icons = new WorkspaceItemIcons(_entity);

        Tags = new EntityTags(_parent, _entity.Tags);
        Categories = new EntityCategories(_parent, _entity.Categories);
    }

    protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
        var zone = Find<Zone>();

        if (action.Equals(StringDecoder.DecodeString("0j-d6Wef4ux_p5-03_W-6-GwmJ3p7ZGmp8a8o5GSnJec6JmN8p6no5-cqw", 60372)))
            return !zone.Offline && _entity.Updatable;

        if (action.Equals(StringDecoder.DecodeString("qZuXmp3YnJ_wlaDtpKbBqwqXmKOdj-nTl56rt5aZ6JXZ7KPTp7Sk5qKl", 59533)))
            return !zone.Offline && _entity.Removable;

        if (action.Equals(StringDecoder.DecodeString("j8LJxsSj0JWW8qXVnqG649KXvKPt5tSk5ava0Ma159ej9JWX", 58549)))
            return !zone.Offline && _entity.Renamable;

        if (action.Equals(StringDecoder.DecodeString("jbul6c2-7KOX2sOv9I606qWMwZvc17-l5trX7ciZ8qfq", 60407)))
            return !zone.Offline && _entity.Favorable;

        if (action.Equals(StringDecoder.DecodeString("wLCy4KLix7qgpNnEw-mX69eh15iZ3a-g5pzktNiRpsva", 63444)))
            return !zone.Offline && _entity.AutoLaunchable;

        if (action.Equals(StringDecoder.DecodeString("0qHq4cLTo8mXv8OMxL2k5aSVv52wxtCfkLjT4qS97A", 63196)))
            return !zone.Offline && _entity.Editable;

        return base.IsAuthorized(environment, action);
    }

    internal Task RunAction(EnvironmentContextToken context, ActionSetType type,
        Dictionary<string, object>? variables = null, string[]? webActions = null, ExecuteContextStage? stage = null)
    {
        return RunActionCore(context, type,
            variables is not null ? new VariableSet(variables) : null,
            webActions, stage);
    }

    internal Task RunActionCore(EnvironmentContextToken context, ActionSetType type,
        VariableSet? variables = null, string[]? webActions = null, ExecuteContextStage? stage = null)
    {
        if (!Enabled)
            throw new RestException(HttpStatusCode.BadRequest, StringDecoder.DecodeString("6OOr8bfY5a6G9qbal1PrtKa35uar9NiXkq_i", 59316) + type,
                _enabled && !_entity.Offline && Find<Zone>().Offline
                    ? StringDecoder.DecodeString("6bqU256q8Iyq8ZiV0qSk7anapqbnyZGUn5aWgw", 61016)
                      + DisplayName
                      + StringDecoder.DecodeString("lLW08ZOch56rtci7tdbsso6wjZ232bXYtafm5aaN", 61273)
                    : StringDecoder.DecodeString("6bqU256q8Iyq8ZiV0qSk7anapqbnyZGUn5aWgw", 61016)
                      + DisplayName
                      + StringDecoder.DecodeString("s5W76tips8m3vaWax6fUpKaG7Q", 59149));

        if (Find<Zone>().PackageSet!.Get(_entity.Package.ID) is not { } package)
            throw new RestException(HttpStatusCode.BadRequest, StringDecoder.DecodeString("6OOr8bfY5a6G9qbal1PrtKa35uar9NiXkq_i", 59316) + type,
                StringDecoder.DecodeString("6bqU256q8Iyq8ZiV0qSk7anapqbnyZGUn5aWgw", 61016)
                + DisplayName
                + StringDecoder.DecodeString("2tWUtKK7898", 63271));

        var executeContext = new ExecuteContext(
            context,
            variables,
            null,
            supportedWebActions: webActions
        );

        try
        {
            return package.StartTask(
                executeContext,
                stage ?? Snapshot.Stage,
                type,
                type is ActionSetType.Launch or ActionSetType.Repair ? _entity.Collection : null,
                false
            );
        }
        catch (AgentException ex)
        {
            throw new RestException(HttpStatusCode.BadRequest, StringDecoder.DecodeString("6OOr8bfY5a6G9qbal1PrtKa35uar9NiXkq_i", 59316) + type, ex.Message, ex);
        }
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task Distribute(RestRequestContext request, Dictionary<string, object>? variables = null, string[]? webActions = null)
    {
        return RunAction((request.Session as EnvironmentContextToken)!, ActionSetType.Distribute, variables, webActions);
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task Install(RestRequestContext request, Dictionary<string, object>? variables = null, string[]? webActions = null)
    {
        return RunAction((request.Session as EnvironmentContextToken)!, ActionSetType.Install, variables, webActions);
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task Launch(RestRequestContext request, Dictionary<string, object>? variables = null, string[]? webActions = null)
    {
        return RunAction((request.Session as EnvironmentContextToken)!, ActionSetType.Launch, variables, webActions);
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task Repair(RestRequestContext request, Dictionary<string, object>? variables = null, string[]? webActions = null)
    {
        return RunAction((request.Session as EnvironmentContextToken)!, ActionSetType.Repair, variables, webActions);
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task Uninstall(RestRequestContext request, Dictionary<string, object>? variables = null, string[]? webActions = null)
    {
        return RunAction((request.Session as EnvironmentContextToken)!, ActionSetType.Uninstall, variables, webActions);
    }

    internal void CollectSnapshots(ref Dictionary<Guid, PackageSnapshot>? parent, ExecuteContext context)
    {
        var package = Find<Zone>().PackageSet!.Get(_entity.Package.ID)!;
        package.Snapshots.CollectDependencies(ref parent, context, (ExecuteContextStage)_entity.Snapshot.Stage);
    }

    internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, bool recursive)
    {
        if (_iconRef is null)
            return Array.Empty<ContentRef>();

        return new[] { _iconRef };
    }

    /// <inheritdoc />
    protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
    {
        if (request.Metadata is ODataMetadataLevel.Full)
        {
            var session = request.Session as EnvironmentContextToken;
            yield return new RestBooleanAnnotation("Workspace.ManageIcons", Authorized(session, "ManageIcons"));
            yield return new RestBooleanAnnotation("Workspace.ManageAutoLaunch", Authorized(session, "ManageAutoLaunch"));
            yield return new RestBooleanAnnotation("Workspace.ManageFavorite", Authorized(session, "ManageFavorite"));
            yield return new RestBooleanAnnotation("Workspace.WorkspaceItem.Update", Authorized(session, "Update"));
        }
        foreach (var annotation in base.GetAnnotations(request))
            yield return annotation;
    }

    public override void Commit(EnvironmentContextToken context) => _parent.Commit(context);

    [RestResource]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public sealed class WorkspaceItemRating
    {
        private readonly DAL.WorkspaceItem.WorkspaceItemRating _data;

        internal WorkspaceItemRating(DAL.WorkspaceItem data) => _data = data.Rating;

        [RestProperty]
        public byte Total => _data.Total;
    }

    [RestResource]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public sealed class WorkspaceItemIcons
    {
        private readonly DAL.WorkspaceItem.WorkspaceItemIcons _data;

        internal WorkspaceItemIcons(DAL.WorkspaceItem item) => _data = item.Icons;

        [RestProperty]
        public bool Workspace => _data.Workspace;

        [RestProperty]
        public bool Desktop => _data.Desktop;

        [RestProperty]
        public bool StartMenu => _data.StartMenu;

        [RestProperty]
        public bool Taskbar => _data.Taskbar;

        [RestProperty]
        public bool MacDesktop => _data.MacDesktop;
    }

    [RestResource]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public sealed class WorkspaceItemSnapshot
    {
        internal WorkspaceItemSnapshot(DAL.WorkspaceItem data)
        {
            ID = data.Snapshot.ID;
            Stage = (ExecuteContextStage)data.Snapshot.Stage;
        }

        [RestProperty]
        public Guid ID { get; }

        [RestProperty]
        public string? Name { get; }

        [RestProperty]
        public ExecuteContextStage Stage { get; }

        [RestProperty]
        public DateTime CreatedAt { get; }

        [RestProperty]
        public int Version { get; }
    }
}
