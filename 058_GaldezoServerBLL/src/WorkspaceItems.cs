/*
 * Builds the list of items shown in a single workspace by merging three sources of package inputs:
 * package entitlements, the workspace's own personal packages, and packages of teams where the
 * caller holds the "add" right. The inputs are passed to the data layer, which returns stored
 * rows. Each row then gets its flags copied from the matching input and is wrapped as a
 * WorkspaceItem. A row is kept only when its State is 4, it has a snapshot and the caller passes
 * an authorization check. Lookups by ID and event-driven launch lists run through the same
 * input-gathering path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Galdezo.Cache;
using ItemInput = Galdezo.Server.BLL.PackageEntitlements.ItemInput;

namespace Galdezo.Server.BLL
{
    public class WorkspaceItems : EntitySet<string, WorkspaceItem>, IRestEntitySet, IRestReadOnlyEntityCollection
    {
        /// <summary>
        /// Set once per instance by ForWorkspace; it keys both the Parent lookup and every
        /// data-layer call.
        /// </summary>
        private readonly Guid workspaceId;

        protected override IEntity Parent
        {
            get
            {
                // The workspace is read under the elevated form of the current context. If there
                // is no current context, the `?.` yields null, and that null is the context
                // passed.
                return Entities.Get<Workspace>((EnvironmentContext)EnvironmentContext.Current?.Elevated, workspaceId, CacheBehavior.Default, CacheAccess.Read);
            }
        }

        private WorkspaceItems(Guid workspace)
        {
            workspaceId = workspace;
        }

        /// <summary>
        /// Produces the bare GUID when the shortcut is empty, otherwise "GUID-shortcut".
        /// FindItemInput parses exactly this shape back.
        /// </summary>
        internal static string GetItemId(Guid package, string shortcut)
        {
            if (string.Equals(shortcut, ""))
            {
                return package.ToString();
            }

            return string.Format("{0}-{1}", package, shortcut);
        }

        /// <summary>
        /// An empty action is refused here before any base-class check runs. Every other action is
        /// left to the base implementation.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals(""))
            {
                return false;
            }

            return base.IsAuthorized(environment, action);
        }

        internal static WorkspaceItems ForWorkspace(Guid workspace)
        {
            // Returns one shared instance per workspace GUID, creating it on first request, so
            // callers never construct this class directly.
            return Singleton<Guid, WorkspaceItems>.Instance(workspace, id => new WorkspaceItems(id));
        }

        private ItemInput FindItemInput(EnvironmentContext context, string id, CacheBehavior behavior)
        {
            Guid packageId;
            string shortcutId;
            // The standard hyphenated GUID text is 36 characters long. A 36-character id is taken
            // as a package with no shortcut. A longer id must be a GUID, then '-', then the
            // shortcut. For example, a 40-character id ending "-abc" yields shortcut "abc". Any
            // shorter id, or one without the hyphen at position 36, returns null.
            if (id.Length != 36)
            {
                if (id.Length <= 36)
                {
                    return null;
                }
                if (!Guid.TryParse(id.Substring(0, 36), out packageId))
                {
                    return null;
                }
                if (id[36] != '-')
                {
                    return null;
                }
                shortcutId = id.Substring(37);
            }
            else
            {
                if (!Guid.TryParse(id, out packageId))
                {
                    return null;
                }
                shortcutId = "";
            }
            // Sources are searched in a fixed order: entitlements first, then personal packages,
            // then team packages. The first match wins. Only entitlements are matched on both
            // package ID and shortcut ID.
            foreach (var entitlement in PackageEntitlements.Summarize(context, true, behavior, CacheAccess.Read))
            {
                Guid currentId = entitlement.ID;
                if (currentId.Equals(packageId) && entitlement.ShortcutID.Equals(shortcutId))
                {
                    return entitlement;
                }
            }
            // Personal packages are matched on the package ID alone; the parsed shortcut is not
            // compared here.
            foreach (PersonalPackage personal in context.Workspace.Packages.List(context, behavior, CacheAccess.Read))
            {
                Guid currentId = personal.ID;
                if (currentId.Equals(packageId))
                {
                    return new ItemInput
                    {
                        ID = personal.ID,
                        ShortcutID = "",
                        workspace = true,
                        Approval = false,
                        desktop = false,
                        startmenu = false,
                        taskbar = false,
                        package = personal.Package,
                        editable = personal.Authorized(context, "remove"),
                        removable = personal.Authorized(context, "edit"),
                        source = EntityType.Workspace,
                        Publish = 2,
                        stage = 100
                    };
                }
            }
            // Teams are listed under the elevated context, but each team's packages are listed
            // under the caller's own context.
            foreach (Team team in context.Zone.Teams.List((EnvironmentContext)context.Elevated, behavior, CacheAccess.Read))
            {
                // The result array follows the order of the action names passed in, so index 0 is
                // "add", 1 is "edit" and 2 is "remove".
                bool[] rights = context.Authorized(team, typeof(PersonalPackage), EffectiveDepth.Self, new string[]
                {
                    "add",
                    "edit",
                    "remove"
                });
                if (rights[0])
                {
                    foreach (PersonalPackage teamPackage in team.Packages.List(context, behavior, CacheAccess.Read))
                    {
                        Guid currentId = teamPackage.ID;
                        if (currentId.Equals(packageId))
                        {
                            return new ItemInput
                            {
                                ID = teamPackage.ID,
                                ShortcutID = "",
                                Approval = false,
                                workspace = true,
                                desktop = false,
                                startmenu = false,
                                taskbar = false,
                                package = teamPackage.Package,
                                editable = rights[2],
                                removable = rights[1],
                                source = EntityType.Team,
                                Publish = 2,
                                stage = 100
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Produces the inputs lazily, in the same source order as FindItemInput. The team step
        /// likewise skips teams where "add" is not granted. Unlike FindItemInput, it yields every
        /// input instead of stopping at the first.
        /// </summary>
        private IEnumerable<ItemInput> ListItemInputs(EnvironmentContext context, CacheBehavior behavior)
        {
            foreach (ItemInput entitlement in PackageEntitlements.Summarize(context, true, behavior, CacheAccess.Read))
            {
                yield return entitlement;
            }
            foreach (PersonalPackage personalPackage in context.Workspace.Packages.List(context, behavior, CacheAccess.Read))
            {
                yield return new ItemInput
                {
                    ID = personalPackage.ID,
                    ShortcutID = "",
                    workspace = true,
                    Approval = false,
                    desktop = false,
                    startmenu = false,
                    taskbar = false,
                    package = personalPackage.Package,
                    editable = personalPackage.Authorized(context, "remove"),
                    removable = personalPackage.Authorized(context, "edit"),
                    source = EntityType.Workspace,
                    Publish = 2,
                    stage = 100
                };
            }
            foreach (Team team in context.Zone.Teams.List((EnvironmentContext)context.Elevated, behavior, CacheAccess.Read))
            {
                bool[] rights = context.Authorized(team, typeof(PersonalPackage), EffectiveDepth.Self, new string[]
                {
                    "add",
                    "edit",
                    "remove"
                });
                if (!rights[0])
                {
                    continue;
                }
                foreach (PersonalPackage personalPackage in team.Packages.List(context, behavior, CacheAccess.Read))
                {
                    yield return new ItemInput
                    {
                        ID = personalPackage.ID,
                        ShortcutID = "",
                        Approval = false,
                        workspace = true,
                        desktop = false,
                        startmenu = false,
                        taskbar = false,
                        package = personalPackage.Package,
                        editable = rights[2],
                        removable = rights[1],
                        source = EntityType.Team,
                        Publish = 2,
                        stage = 100
                    };
                }
            }
            yield break;
        }

        /// <summary>
        /// Resolves one item by its string id. An id that does not parse, or that matches no input,
        /// returns null before the data layer is touched.
        /// </summary>
        public override WorkspaceItem Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            ItemInput itemInput = FindItemInput(context, id, behavior);
            if (itemInput == null)
            {
                return null;
            }
            // The data layer is given only the single matching input. Flags are copied from that
            // input onto each returned row.
            foreach (DAL.WorkspaceItem current in Galdezo.Server.DAL.WorkspaceItems.List(workspaceId, context.User.ID, new ItemInput[]
            {
                itemInput
            }, behavior, access))
            {
                current.Stage = itemInput.stage;
                current.Editable = itemInput.editable;
                current.Removable = itemInput.removable;
                current.Workspace = itemInput.workspace;
                current.Desktop = itemInput.desktop;
                current.Taskbar = itemInput.taskbar;
                current.StartMenu = itemInput.startmenu;
                current.Source = (byte)itemInput.source;
                // Only rows whose State is 4 and that carry a snapshot are returned. Failing the
                // "read" check throws instead of returning null, so a caller can tell denied from
                // missing.
                if (current.State == 4)
                {
                    Galdezo.Server.BLL.WorkspaceItem workspaceItem = new Galdezo.Server.BLL.WorkspaceItem(current, itemInput.package, itemInput.snapshot, itemInput.shortcut);
                    if (workspaceItem.Snapshot != null)
                    {
                        if (!workspaceItem.Authorized(context, "read"))
                        {
                            throw new RestAccessDeniedException();
                        }
                        return workspaceItem;
                    }
                }
            }
            return null;
        }

        IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List(RestRequestContext request)
        {
            // The `as` cast leaves context null when the session is not an EnvironmentContext.
            EnvironmentContext context = request.Session as EnvironmentContext;
            // Shortcut entries are included only when the query value is exactly "on"; the
            // comparison is ordinal and case-sensitive.
            bool shortcuts = string.Equals(request.Query["shortcuts"], "on");
            return List(context, shortcuts);
        }

        public IEnumerable<WorkspaceItem> List(EnvironmentContext context, bool shortcuts, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Inputs are keyed as "ID-ShortcutID". An empty shortcut still leaves a trailing
            // hyphen, so the key differs from GetItemId. Dictionary.Add throws if two inputs
            // produce the same key.
            Dictionary<string, ItemInput> dictionary = new Dictionary<string, ItemInput>(32);
            foreach (ItemInput itemInput in ListItemInputs(context, behavior))
            {
                dictionary.Add(string.Format("{0}-{1}", itemInput.ID, itemInput.ShortcutID), itemInput);
            }
            // The data layer receives every collected input at once. Each returned row is matched
            // back to its input through the same key format built from the row's ID and Shortcut.
            foreach (DAL.WorkspaceItem current in Galdezo.Server.DAL.WorkspaceItems.Update(workspaceId, context.User.ID, dictionary.Values.ToArray(), behavior, access))
            {
                ItemInput itemInput2 = dictionary[string.Format("{0}-{1}", current.ID, current.Shortcut)];
                // Rows whose package is disabled are skipped before any flags are copied.
                if (!itemInput2.package.Enabled)
                {
                    continue;
                }
                PackageShortcut shortcut = itemInput2.shortcut;
                // A shortcut entry passes only if its shortcut is enabled and the caller asked for
                // shortcuts. Entries with no shortcut pass on the package check alone.
                if ((shortcut == null || shortcut.Enabled) && (shortcuts || string.Equals(itemInput2.ShortcutID, "", StringComparison.OrdinalIgnoreCase)))
                {
                    current.Stage = itemInput2.stage;
                    current.Editable = itemInput2.editable;
                    current.Removable = itemInput2.removable;
                    current.Workspace = itemInput2.workspace; 
                    current.Desktop = itemInput2.desktop;
                    current.Taskbar = itemInput2.taskbar;
                    current.StartMenu = itemInput2.startmenu;
                    current.Source = (byte)itemInput2.source;
                    if (current.State == 4)
                    {
                        Galdezo.Server.BLL.WorkspaceItem workspaceItem = new Galdezo.Server.BLL.WorkspaceItem(current, itemInput2.package, itemInput2.snapshot, itemInput2.shortcut);
                        // Rows that fail "view" are dropped silently, where Get throws on a failed
                        // "read".
                        if (workspaceItem.Snapshot != null && workspaceItem.Authorized(context, "view"))
                        {
                            yield return workspaceItem;
                        }
                    }
                }
            }
            yield break;
        }

        public override IEnumerable<WorkspaceItem> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // The base listing never includes shortcut entries.
            return List(context, false, behavior, access);
        }

        /// <summary>
        /// As an iterator, nothing here runs until the caller enumerates. The System scope is
        /// therefore active only while that enumeration is inside the first loop.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<Guid> GetByEvent(RestRequestContext request, PackageEvent type)
        {
            EnvironmentContext context = request.Session as EnvironmentContext;
            HashSet<Guid> hashSet = new HashSet<Guid>();
            using (new EnvironmentScope(EnvironmentContext.System))
            {
                foreach (var package in PackageEntitlements.Summarize(context, CacheBehavior.Bypass))
                {
                    // An entitlement qualifies when its action set is Launch, its event type
                    // matches, and its package exists and is enabled. It must also have a snapshot
                    // at the entitlement's stage. All of these reads bypass the cache.
                    if (package.ActionSet == ActionSetType.Launch && type == package.Type)
                    {
                        Package package2 = Entities.Get<Package>(EnvironmentContext.System, package.ID, CacheBehavior.Bypass, CacheAccess.Read);
                        if (package2 != null && package2.Enabled && package2.Snapshots.Select(EnvironmentContext.System, package.Stage, CacheBehavior.Bypass, CacheAccess.Read) != null)
                        {
                            hashSet.Add(package.ID);
                        }
                    }
                }
            }
            foreach (WorkspaceItem current in List(context, CacheBehavior.Bypass, CacheAccess.Read))
            {
                // An enabled item is returned for either reason: it is auto-launch and the event
                // is GaldezoLogon, or its package qualified above.
                if (current.Enabled && ((type == PackageEvent.GaldezoLogon && current.AutoLaunch) || hashSet.Contains(current.ItemID)))
                {
                    yield return current.ItemID;
                }
            }
            yield break;
        }

        /// <summary>
        /// Passes straight through to the data layer and returns its integer result unchanged.
        /// </summary>
        internal static int Clean()
        {
            return Galdezo.Server.DAL.WorkspaceItems.Clean();
        }
    }
}
