/*
 * Holds the settings of one entity at one placement level by merging stored rows with a static
 * table of known setting definitions, whose defaults come from the agent configuration. The
 * constructor and ReloadSettings both call Initialize. Initialize builds a new dictionary and
 * publishes it with one assignment to the volatile _cache field, so Get, List, TryGetValue and
 * GetContentRefs each read either the old set or the new one, never a half-built one.
 * ReloadSettings refills the shared _data collection under a lock before rebuilding. Reads check
 * View authorization, and the Update action is refused for every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Galdezo.Agent.Config;
using Galdezo.Agent.DAL;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.WebServer;
using Microsoft.Win32;
using Entity = Galdezo.Agent.BLL.Entity;

namespace Galdezo.Agent.BLL;

/// <summary>
/// Represents a set of settings associated with an entity
/// </summary>
public partial class Settings : EntitySet<string, BLL.Setting>
{
    /// <summary>
    /// The parent entity these settings belong to
    /// </summary>
    public override Entity Parent => _entity;

    /// <summary>
    /// Only ReloadSettings takes this lock, so two reloads cannot interleave their Clear, Add and
    /// Initialize steps on _data; readers never take it and rely on the atomic swap of _cache
    /// instead.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Passed to every BLL.Setting built in Initialize and exposed through Parent.
    /// </summary>
    private readonly Entity _entity;

    /// <summary>
    /// The level this set stands for. A definition belongs here only when a bitwise test shows its
    /// Placement has every bit of _placement set. Every entry in the table below uses Placement
    /// Zone, so a Zone set admits them all.
    /// </summary>
    private readonly SettingPlacement _placement;

    /// <summary>
    /// The same collection instance handed to the constructor, not a copy, so ReloadSettings
    /// clearing and refilling it changes that caller-owned collection as well.
    /// </summary>
    private readonly ICollection<DAL.Setting> _data;

    /// <summary>
    /// Replaced as a whole by Initialize and never changed after publication, which is why readers
    /// can enumerate it without locking; ordinal keys make setting IDs match case-sensitively.
    /// </summary>
    private volatile Dictionary<string, BLL.Setting> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Static table of every known setting: the value type, the default TypedValue, the Placement
    /// and the FallbackPlacement. Defaults are read from Configuration.Agent once, when this static
    /// field is initialized, so later changes to the configuration do not reach them. The four
    /// launcher geometry entries (X, Y, Width, Height) are nullable ints and are the only ones with
    /// FallbackPlacement Zone; all others use None. DeploymentAutostartRef is the only
    /// ContentRef-typed entry, and its default is null.
    /// </summary>
    private static readonly Dictionary<string, SettingDefinition> _setting = new()
    {
        [CacheContentServers] = new TypedSettingDefinition<AgentContentServer[]>(CacheContentServers)
        {
            TypedValue = Array.Empty<AgentContentServer>(),
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [CacheEnabled] = new TypedSettingDefinition<bool>(CacheEnabled)
        {
            TypedValue = Configuration.Agent.Cache.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [CacheOffline] = new TypedSettingDefinition<bool>(CacheOffline)
        {
            TypedValue = Configuration.Agent.Cache.Offline,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [CachePackageTempPath] = new TypedSettingDefinition<string>(CachePackageTempPath)
        {
            TypedValue = Configuration.Agent.Cache.PackageTempPath,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [CacheAutoClean] = new TypedSettingDefinition<bool>(CacheAutoClean)
        {
            TypedValue = Configuration.Agent.Cache.AutoClean,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [CacheExpireContent] = new TypedSettingDefinition<int>(CacheExpireContent)
        {
            TypedValue = Configuration.Agent.Cache.ExpireContent,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [CacheExpireUnusedContent] = new TypedSettingDefinition<int>(CacheExpireUnusedContent)
        {
            TypedValue = Configuration.Agent.Cache.ExpireUnusedContent,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [TriggersEnabled] = new TypedSettingDefinition<bool>(TriggersEnabled)
        {
            TypedValue = Configuration.Agent.Triggers.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [TriggersPrimary] = new TypedSettingDefinition<bool>(TriggersPrimary)
        {
            TypedValue = Configuration.Agent.Triggers.Primary,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherEnabled] = new TypedSettingDefinition<bool>(LauncherEnabled)
        {
            TypedValue = Configuration.Agent.Launcher.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherState] = new TypedSettingDefinition<int>(LauncherState)
        {
            TypedValue = (int)Configuration.Agent.Launcher.State,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherX] = new TypedSettingDefinition<int?>(LauncherX)
        {
            TypedValue = Configuration.Agent.Launcher.X,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.Zone
        },

        [LauncherY] = new TypedSettingDefinition<int?>(LauncherY)
        {
            TypedValue = Configuration.Agent.Launcher.Y,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.Zone
        },

        [LauncherWidth] = new TypedSettingDefinition<int?>(LauncherWidth)
        {
            TypedValue = Configuration.Agent.Launcher.Width,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.Zone
        },

        [LauncherHeight] = new TypedSettingDefinition<int?>(LauncherHeight)
        {
            TypedValue = Configuration.Agent.Launcher.Height,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.Zone
        },

        [LauncherStart] = new TypedSettingDefinition<int>(LauncherStart)
        {
            TypedValue = (int)Configuration.Agent.Launcher.Start,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherDevTools] = new TypedSettingDefinition<bool>(LauncherDevTools)
        {
            TypedValue = Configuration.Agent.Launcher.DevTools,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherTiles] = new TypedSettingDefinition<bool>(LauncherTiles)
        {
            TypedValue = Configuration.Agent.Launcher.Tiles,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherMinimal] = new TypedSettingDefinition<bool>(LauncherMinimal)
        {
            TypedValue = Configuration.Agent.Launcher.Minimal,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherContextMenu] = new TypedSettingDefinition<bool>(LauncherContextMenu)
        {
            TypedValue = Configuration.Agent.Launcher.ContextMenu,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherSideMenu] = new TypedSettingDefinition<string>(LauncherSideMenu)
        {
            TypedValue = Configuration.Agent.Launcher.SideMenu,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [LauncherClose] = new TypedSettingDefinition<bool>(LauncherClose)
        {
            TypedValue = Configuration.Agent.Launcher.Close,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [ContextEnabled] = new TypedSettingDefinition<bool>(ContextEnabled)
        {
            TypedValue = Configuration.Agent.Login.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [ContextSSO] = new TypedSettingDefinition<bool>(ContextSSO)
        {
            TypedValue = Configuration.Agent.Login.SSO,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [ContextTimeout] = new TypedSettingDefinition<int>(ContextTimeout)
        {
            TypedValue = Configuration.Agent.Login.Timeout,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [ContextIdentitySource] = new TypedSettingDefinition<string>(ContextIdentitySource)
        {
            TypedValue = Configuration.Agent.Login.IdentitySource,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [IconEnabled] = new TypedSettingDefinition<bool>(IconEnabled)
        {
            TypedValue = Configuration.Agent.NativeIcons.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [IconPrimary] = new TypedSettingDefinition<bool>(IconPrimary)
        {
            TypedValue = Configuration.Agent.NativeIcons.Primary,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [IconStartMenuPath] = new TypedSettingDefinition<string>(IconStartMenuPath)
        {
            TypedValue = Configuration.Agent.NativeIcons.StartMenuPath,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [RefreshInterval] = new TypedSettingDefinition<int>(RefreshInterval)
        {
            TypedValue = Configuration.Agent.Refresh.Interval,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [RefreshManual] = new TypedSettingDefinition<bool>(RefreshManual)
        {
            TypedValue = Configuration.Agent.Refresh.Manual,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [NotificationsEnabled] = new TypedSettingDefinition<bool>(NotificationsEnabled)
        {
            TypedValue = Configuration.Agent.Icon.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [NotificationsExit] = new TypedSettingDefinition<bool>(NotificationsExit)
        {
            TypedValue = Configuration.Agent.Icon.Exit,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [NotificationsTimeout] = new TypedSettingDefinition<int>(NotificationsTimeout)
        {
            TypedValue = Configuration.Agent.Icon.Timeout,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentTriggers] = new TypedSettingDefinition<bool>(DeploymentTriggers)
        {
            TypedValue = Configuration.Agent.Deployment.Triggers,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentCancel] = new TypedSettingDefinition<bool>(DeploymentCancel)
        {
            TypedValue = Configuration.Agent.Deployment.Cancel,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentReboot] = new TypedSettingDefinition<int>(DeploymentReboot)
        {
            TypedValue = (int)Configuration.Agent.Deployment.Reboot,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentAutostartEnabled] = new TypedSettingDefinition<bool>(DeploymentAutostartEnabled)
        {
            TypedValue = Configuration.Agent.Deployment.AutoStart.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentAutostartDeployment] = new TypedSettingDefinition<string>(DeploymentAutostartDeployment)
        {
            TypedValue = Configuration.Agent.Deployment.AutoStart.Deployment,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentAutostartTimer] = new TypedSettingDefinition<int>(DeploymentAutostartTimer)
        {
            TypedValue = Configuration.Agent.Deployment.AutoStart.Timer,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [DeploymentAutostartRef] = new TypedSettingDefinition<API.ServerAgent.V1.ContentRef>(DeploymentAutostartRef)
        {
            TypedValue = null,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [EventsEnabled] = new TypedSettingDefinition<bool>(EventsEnabled)
        {
            TypedValue = Configuration.Agent.Events.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [EventsInterval] = new TypedSettingDefinition<int>(EventsInterval)
        {
            TypedValue = Configuration.Agent.Events.Interval,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [TasksRemoteEnabled] = new TypedSettingDefinition<bool>(TasksRemoteEnabled)
        {
            TypedValue = Configuration.Agent.Tasks.Remote.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [TasksRemotePrimary] = new TypedSettingDefinition<bool>(TasksRemotePrimary)
        {
            TypedValue = Configuration.Agent.Tasks.Remote.Primary,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [TasksRemoteInterval] = new TypedSettingDefinition<int>(TasksRemoteInterval)
        {
            TypedValue = Configuration.Agent.Tasks.Remote.Interval,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        },

        [WebSocketEnabled] = new TypedSettingDefinition<bool>(WebSocketEnabled)
        {
            TypedValue = Configuration.Agent.WebSocket.Enabled,
            Placement = SettingPlacement.Zone,
            FallbackPlacement = SettingPlacement.None
        }
    };

    /// <summary>
    /// The fields are assigned before Initialize runs because Initialize reads _entity and
    /// _placement when it builds each setting.
    /// </summary>
    internal Settings(Entity entity, SettingPlacement placement, ICollection<DAL.Setting> data)
    {
        _entity = entity;
        _data = data;
        _placement = placement;

        Initialize(data);
    }

    protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
        // Update is denied no matter who asks, so settings in this set cannot be changed through
        // the generic entity path; every other action falls through to the base check.
        if (action.Equals(BLL.Authorization.Update))
        {
            return false;
        }

        return base.IsAuthorized(environment, action);
    }

    /// <summary>
    /// Builds a new lookup in two passes and then publishes it. Pass one keeps stored rows and pass
    /// two adds defaults for known definitions that are still missing. For a Zone set with stored
    /// rows CacheEnabled = "true", CacheOffline = null and an unknown ID, CacheEnabled is kept with
    /// its definition, the unknown ID is kept with a null definition, and CacheOffline is skipped
    /// here and later filled with its configured default.
    /// </summary>
    protected virtual void Initialize(ICollection<DAL.Setting> data)
    {
        Dictionary<string, BLL.Setting> cache = new(StringComparer.Ordinal);

        foreach (DAL.Setting setting in data)
        {
            // && binds tighter than ||, so a row is kept when its ID has no definition (whatever
            // its value), or when the definition matches this placement and the row has a non-null
            // value. If TryGetValue fails, impl is null and the setting is built without a
            // definition. With duplicate IDs in data, the later row overwrites the earlier one.
            if (_setting.TryGetValue(setting.ID, out SettingDefinition impl) == false || (impl.Placement & _placement) == _placement && setting.Value is not null)
            {
                cache[setting.ID] = new BLL.Setting(_entity, setting, impl);
            }
        }

        // Adds a definition-only setting for each matching definition that pass one left out,
        // either because no row existed or because its stored value was null. This way every known
        // setting for this placement can be looked up.
        foreach (KeyValuePair<string, SettingDefinition> impl in _setting)
        {
            if ((impl.Value.Placement & _placement) == _placement && !cache.ContainsKey(impl.Key))
            {
                cache[impl.Key] = new BLL.Setting(_entity, impl.Value);
            }
        }

        // A single reference assignment to the volatile field publishes the finished dictionary;
        // readers that captured the previous one keep using it unaffected.
        _cache = cache;
    }

    /// <summary>
    /// Replaces the stored rows with the server's list and rebuilds the lookup. Given an empty
    /// list, _data ends up empty and the lookup holds only definition defaults for this placement.
    /// The lock covers both the refill and the rebuild so that a second reload cannot run
    /// Initialize against a half-filled _data.
    /// </summary>
    internal void ReloadSettings(ICollection<API.ServerAgent.V1.Setting> data)
    {
        lock (_lock)
        {
            // Cleared first so that rows no longer sent by the server disappear instead of
            // lingering next to the new ones.
            _data.Clear();

            foreach (API.ServerAgent.V1.Setting item in data)
            {
                // Only ID and Value are carried over from the API item into the new stored row.
                DAL.Setting setting = new()
                {
                    ID = item.ID,
                    Value = item.Value
                };

                _data.Add(setting);
            }

            Initialize(_data);
        }
    }

    /// <summary>
    /// Gets the value of the specified setting
    /// </summary>
    /// <typeparam name="T">The type of the setting value</typeparam>
    /// <param name="id">The setting id</param>
    /// <param name="behavior">The cache behavior to use</param>
    /// <returns>The setting value, or <c>null</c> if the setting does not exist</returns>
    public T GetValue<T>(string id, CacheBehavior behavior = CacheBehavior.Default)
    {
        // The unboxing cast requires the stored object to be exactly T, or its nullable form, when
        // T is a value type. For example, an int setting read as long throws InvalidCastException.
        // With a non-nullable value type T, a missing setting or a null value makes the cast throw
        // instead of returning null.
        return (T)Get(id, behavior)?.Value;
    }

    /// <summary>
    /// Gets the value of the specified setting, for a given access context
    /// </summary>
    /// <typeparam name="T">The type of the setting value</typeparam>
    /// <param name="context">The access context</param>
    /// <param name="id">The setting id</param>
    /// <param name="behavior">The cache behavior to use</param>
    /// <returns>The setting value, or <c>null</c> if the setting does not exist</returns>
    public T GetValue<T>(EnvironmentContextToken context, string id, CacheBehavior behavior = CacheBehavior.Default)
    {
        // Same cast rules as the overload without a context, but the lookup goes through the Get
        // below, which checks View authorization and can throw RestAccessDeniedException.
        return (T)Get(context, id, behavior)?.Value;
    }

    /// <summary>
    /// Tries to get the value of the specified setting
    /// </summary>
    /// <typeparam name="T">The type of the setting value</typeparam>
    /// <param name="context">The access context</param>
    /// <param name="id">The setting id</param>
    /// <param name="value">When this method returns, contains the value</param>
    /// <param name="behavior">The cache behavior to use</param>
    /// <returns><c>true</c> if the setting exists and its value was retrieved; otherwise <c>false</c></returns>
    public bool TryGetValue<T>(EnvironmentContextToken context, string id, out T value, CacheBehavior behavior = CacheBehavior.Default)
    {
        // A denied View check throws out of this call rather than producing false.
        BLL.Setting setting = Get(context, id, behavior);

        // True only when the setting reports Configured. A setting that exists but is not
        // Configured yields default and false, even though GetValue would return its Value.
        if (setting?.Configured == true)
        {
            value = (T)setting.Value;

            return true;
        }

        value = default;

        return false;
    }

    /// <summary>
    /// Gets a setting from this set
    /// </summary>
    /// <param name="context">The access context</param>
    /// <param name="id">The setting id</param>
    /// <param name="behavior">The cache behavior to use</param>
    /// <param name="access">The cache access to use</param>
    /// <returns>The setting, or <c>null</c> if the setting does not exist</returns>
    public override BLL.Setting Get(EnvironmentContextToken context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        // Unknown IDs return null before any authorization check, so a missing setting and a
        // forbidden one are told apart by null versus exception. _cache is read once here, so the
        // lookup uses a single snapshot.
        if (_cache.TryGetValue(id, out BLL.Setting setting) == false)
        {
            return null;
        }

        // Denial throws instead of returning null, unlike List, which silently skips unauthorized
        // settings.
        if (setting.Authorized(context, BLL.Authorization.View) == false)
        {
            throw new RestAccessDeniedException();
        }

        return setting;
    }

    /// <summary>
    /// Lists all settings in this set
    /// </summary>
    /// <param name="context">The access context</param>
    /// <param name="behavior">The cache behavior to use</param>
    /// <param name="access">The cache access to use</param>
    /// <returns>The collection of settings</returns>
    public override IEnumerable<BLL.Setting> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        // The iterator is deferred, so _cache is read when enumeration starts. A reload during
        // enumeration swaps the field but leaves this loop on the old dictionary, which is never
        // changed, so no collection-modified error occurs.
        foreach (BLL.Setting setting in _cache.Values)
        {
            // Unauthorized settings are left out silently, so callers see only the subset they may
            // view and get no error.
            if (setting.Authorized(context, BLL.Authorization.View) == false)
            {
                continue;
            }

            yield return setting;
        }
    }

    /// <summary>
    /// A lazy iterator that yields one reference per distinct content ID found among the setting
    /// values; nothing runs until the result is enumerated.
    /// </summary>
    internal IEnumerable<Shared.ContentRef> GetContentRefs(Shared.ExecuteContext context, bool downloadable)
    {
        // 64 is only an initial capacity hint; the set grows if more distinct IDs appear.
        HashSet<Guid> ids = new(64);

        foreach (BLL.Setting setting in _cache.Values)
        {
            // The type pattern skips null values and every value that is not an API ContentRef,
            // such as the bool and int settings.
            if (setting.Value is not API.ServerAgent.V1.ContentRef item)
            {
                continue;
            }

            // HashSet.Add returns false for an ID already seen, so the first setting holding a
            // given content ID wins. Two settings pointing at the same content produce one
            // reference, not two.
            if (ids.Add(item.ID) == false)
            {
                continue;
            }

            // The API item goes through EntityRef.Create twice, and the outer result is what gets
            // yielded as the Shared.ContentRef.
            yield return EntityRef.Create(EntityRef.Create(item));
        }
    }
}
