/*
 * Wraps one stored workspace record and exposes its identity, contexts, credentials, variables,
 * items, teams, tags, categories, settings and triggers as collection objects built over the
 * record's parts. ApplyRefresh copies server data into the record, replacing the parts selected by
 * refresh flags, then commits. EnsureWorkspaceReady runs before a user's first use: it waits for
 * the session's web session and workspace to appear and starts a full zone refresh if the
 * workspace has never been refreshed. Commit and Delete check authorization and reach the data
 * layer only when the workspace is persistent. Content and package references are gathered from
 * the collections for download and execution.
 */
using Galdezo.API.ServerAgent.V1;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Galdezo.Agent.BLL
{
  public sealed class Workspace : Entity<Guid, DAL.Workspace>
  {
    private readonly Zone zone;
    internal readonly BLL.TaskHandlers.AgentRefresh.RefreshScheduler Tracker = new BLL.TaskHandlers.AgentRefresh.RefreshScheduler();
    /// <summary>
    /// Overwritten in the constructor: only a record with a non-null UserName counts as primary.
    /// </summary>
    private readonly bool isPrimaryWorkspace = true;


    /// <summary>
    /// MinValue marks a workspace that has never been refreshed; EnsureWorkspaceReady uses this to
    /// decide whether a full refresh is needed.
    /// </summary>
    internal DateTime LastRefreshedAt { get; private set; } = DateTime.MinValue;
    internal DateTime LastUpdated => data.UpdatedAt;


    protected override AuthorizationType Authorization => AuthorizationType.Self;


    [Rest.RestProperty]
    public Identity User { get; internal set; }
    internal Variables VariableStore { get; private set; }
    [Rest.RestProperty]
    public Contexts Contexts { get; private set; }
    [Rest.RestProperty]
    public Credentials Credentials { get; private set; }
    [Rest.RestProperty]
    public WorkspaceItems Items { get; private set; }
    [Rest.RestProperty]
    public WorkspaceTeams Teams { get; private set; }
    [Rest.RestProperty]
    public WorkspaceTags Tags { get; private set; }
    [Rest.RestProperty]
    public WorkspaceCategories Categories { get; private set; }
    [Rest.RestProperty]
    public Settings Settings { get; private set; }
    internal Triggers TriggerSet { get; private set; }

    public override Entity Parent => zone;
    internal string OwnerName => data.UserName;
    /// <summary>
    /// True only for a primary workspace when both the zone cache and its offline mode are enabled;
    /// otherwise Commit and Delete skip the data layer.
    /// </summary>
    public bool Persistent => isPrimaryWorkspace && Config.Configuration.Zone.Cache.Enabled && Config.Configuration.Zone.Cache.Offline;

    public bool Primary => isPrimaryWorkspace;


    internal Workspace(Zone zone, DAL.Workspace agentWorkspace) : base(agentWorkspace)
    {
      this.zone = zone;
      isPrimaryWorkspace = agentWorkspace.UserName != null;
      _Setup();
    }

    /// <summary>
    /// Each wrapper gets this workspace as owner plus the matching part of the record; User stays
    /// null when the record has no user.
    /// </summary>
    private void _Setup()
    {
      User = data.User != null ? new Identity(data.User) : null;
      Contexts = new Contexts(this, data.Contexts);
      Credentials = new Credentials(this, data.Credentials);
      VariableStore = new Variables(this, data.Variables);
      Items = new WorkspaceItems(this, data.Items);
      Teams = new WorkspaceTeams(this, data.Teams);
      Tags = new WorkspaceTags(this, data.Tags);
      Categories = new WorkspaceCategories(this, data.Categories);
      Settings = new Settings(this, SettingPlacement.Workspace, data.Settings);
      TriggerSet = new Triggers(this, data.Triggers);
    }

    /// <summary>
    /// ID, user and contexts are always replaced; each other part is replaced only when its flag is
    /// set. For example, flags of Variables and Settings replace only those two and leave items,
    /// teams and triggers as they were.
    /// </summary>
    internal void ApplyRefresh(RefreshFlags flags, API.ServerAgent.V1.Workspace refreshWorkspace)
    {
      data.ID = refreshWorkspace.ID;
      if (refreshWorkspace.User != null)
      {
        // The same new identity is stored in the record and wrapped in User, so both describe the
        // same user.
        DAL.Identity identity = new DAL.Identity() { ID = refreshWorkspace.User.ID, Type = refreshWorkspace.User.Type, Name = refreshWorkspace.User.Name, DisplayName = refreshWorkspace.User.DisplayName, Mail = refreshWorkspace.User.Mail, UserPrincipalName = refreshWorkspace.User.UserPrincipalName };
        data.User = identity;
        User = new Identity(identity);
      }
      else
      {
        User = null;
        data.User = null;
      }
      Contexts.ReplaceContexts(refreshWorkspace.Contexts, refreshWorkspace.PrimaryContext);

      if (flags.HasFlag(RefreshFlags.Variables))
      {
        VariableStore.ReplaceVariables(refreshWorkspace.Variables);
      }

      if (flags.HasFlag(RefreshFlags.Credentials))
      {
        Credentials.ReplaceCredentials(refreshWorkspace.Credentials);
      }

      if (flags.HasFlag(RefreshFlags.Triggers))
      {
        TriggerSet.Reload(refreshWorkspace.Triggers);
      }

      if (flags.HasFlag(RefreshFlags.Settings))
      {
        Settings.ReloadSettings(refreshWorkspace.Settings);
      }

      // One flag covers tags, categories and items together.
      if (flags.HasFlag(RefreshFlags.ItemReferences))
      {
        Tags.ReplaceTags(refreshWorkspace.Tags);
        Categories.ReplaceCategories(refreshWorkspace.Categories);
        Items.ReplaceItems(refreshWorkspace.Items);
      }

      if (flags.HasFlag(RefreshFlags.TeamReferences))
      {
        Teams.ReplaceTeams(refreshWorkspace.Teams);
      }

      // Set before committing; from here on EnsureWorkspaceReady treats this workspace as ready.
      LastRefreshedAt = DateTime.UtcNow;
      Commit(EnvironmentContextToken.System);
    }


    /// <summary>
    /// Double-checked under the user session's lock: the quick test returns with no locking when
    /// there is no user session or host, when there is no workspace and the session is not waiting,
    /// or when the workspace was already refreshed.
    /// </summary>
    internal static void EnsureWorkspaceReady(EnvironmentContextToken environment)
    {
      Workspace workspace = environment.Workspace;
      if (environment.UserSession == null || environment.UserHost == null || (workspace == null ? !environment.UserSession.WaitForWorkspace : workspace.LastRefreshedAt != DateTime.MinValue))
      {
        return;
      }

      lock (environment.UserSession.WaitForWorkspaceLock)
      {
        if (environment.UserSession == null || environment.UserHost == null || (workspace == null ? !environment.UserSession.WaitForWorkspace : workspace.LastRefreshedAt != DateTime.MinValue))
        {
          return;
        }
        // Cleared first, so a later caller with no workspace returns at the re-check instead of
        // repeating the wait.
        environment.UserSession.WaitForWorkspace = false;

        if (environment.WebSession == null || environment.Workspace == null)
        {
          EnvironmentContextToken retryEnvironmentContextToken = environment;
          // Late means the host was created over a minute ago: a host created 90 seconds ago has
          // CreatedAt plus 60 seconds earlier than now.
          bool isLate = environment.UserHost is UserHost userHost && userHost.CreatedAt.AddMinutes(1) < DateTime.UtcNow;
          // At most 20 attempts 500 ms apart, roughly ten seconds, stopping as soon as a web
          // session appears; a late host is relogged once.
          for (int t = 0; t < 20; t++) // Should never happen, but just retry a couple of times.
          {
            retryEnvironmentContextToken = EnvironmentContextToken.Get(environment, true);
            if (retryEnvironmentContextToken?.WebSession != null)
            {
              break;
            }
            if (isLate && retryEnvironmentContextToken?.UserHost != null)
            {
              retryEnvironmentContextToken.UserHost?.Relog(false);
              isLate = false;
            }
            LogManager.Write(LogLevel.Warning, "");
            System.Threading.Thread.Sleep(500);
          }
          // One last lookup after the loop if it still ended without a web session.
          if (retryEnvironmentContextToken?.WebSession == null)
          {
            retryEnvironmentContextToken = EnvironmentContextToken.Get(environment, true);
          }
          if (retryEnvironmentContextToken == null)
          {
            LogManager.Write(LogLevel.Warning, "");
            return;
          }
          // Updates the caller's token in place so the checks below and the caller see the new web
          // session and workspace.
          environment.CopyFrom(retryEnvironmentContextToken);
        }
        if (environment.Workspace == null)
        {
          return;
        }


        if (environment.Workspace.LastRefreshedAt == DateTime.MinValue)
        {
          LogManager.Write(LogLevel.Warning, "");
          // ~0 sets every bit of TriggerEvent, passing all event kinds to the full refresh.
          environment.Zone.Refresh(environment, Shared.ZoneRefreshType.TryFullRefresh, (Shared.TriggerEvent)(~0), true, true);
        }
      }
    }


    /// <summary>
    /// Tokens other than system tokens are refused GetAuditLogs and GetSettings; every other action
    /// goes to the base check.
    /// </summary>
    protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
      if (!(environment.Token is AccessTokenSystem))
      {
        if (action.Equals("GetAuditLogs") || action.Equals("GetSettings"))
        {
          return false;
        }
      }
      return base.IsAuthorized(environment, action);
    }


    /// <summary>
    /// Triggers add their snapshots first, then items, into the same dictionary.
    /// </summary>
    internal void CollectPackages(ref Dictionary<Guid, PackageSnapshot> packageSnapshots, Shared.ExecuteContext executeContext)
    {
      TriggerSet.ApplySnapshots(ref packageSnapshots, executeContext);
      Items.CollectSnapshots(ref packageSnapshots, executeContext);
    }


    /// <summary>
    /// Lazy; a reference whose ID was already yielded is skipped, so an ID is produced once, in the
    /// first source in the order items, categories, tags, teams, settings.
    /// </summary>
    internal IEnumerable<Shared.ContentRef> EnumerateContent(Shared.ExecuteContext executeContext, bool all)
    {
      HashSet<Guid> GUIDProcessed = new HashSet<Guid>(64);
      foreach (Shared.ContentRef c in Items.GetContentRefs(executeContext, all))
      {
        if (GUIDProcessed.Add(c.ID)) { yield return c; }
      }

      foreach (Shared.ContentRef c in Categories.GetContentRefs(executeContext, all))
      {
        if (GUIDProcessed.Add(c.ID)) { yield return c; }
      }

      foreach (Shared.ContentRef c in Tags.EnumerateContentRefs(executeContext, all))
      {
        if (GUIDProcessed.Add(c.ID)) { yield return c; }
      }

      foreach (Shared.ContentRef c in Teams.GetContentRefs(executeContext, all))
      {
        if (GUIDProcessed.Add(c.ID)) { yield return c; }
      }

      foreach (Shared.ContentRef c in Settings.GetContentRefs(executeContext, all))
      {
        if (GUIDProcessed.Add(c.ID)) { yield return c; }
      }
    }


    /// <summary> Downloads package data files. </summary>
    internal void DownloadContent(Shared.ExecuteContext executeContext)
    {
      // Passes all as false and downloads each reference with the current context token.
      foreach (Shared.ContentRef fileRef in EnumerateContent(executeContext, false))
      {
        ((Zone)this.Parent).Contents.Download(EnvironmentContextToken.Current, fileRef);
      }
    }


    public override void Commit(EnvironmentContextToken context, Galdezo.DAL.DataObjectState state)
    {
      // A new record is checked against the Add action, any other state against Commit.
      if (!Authorized(context, state == Galdezo.DAL.DataObjectState.New ? "Add" : "Commit"))
      {
        throw new Rest.RestAccessDeniedException();
      }

      // Stamped even when the workspace is not persistent, so LastUpdated moves on every commit.
      data.UpdatedAt = DateTime.UtcNow;

      if (Persistent)
      {
        try
        {
          if (state == Galdezo.DAL.DataObjectState.New)
          {
            DAL.Workspaces.Add(data);
          }
          else
          {
            DAL.Workspaces.Modify(data);
          }
        }
        catch (Galdezo.DAL.DalException e)
        {
          // A duplicate from the data layer becomes a REST duplicate-resource error; every other
          // data-layer exception is rethrown unchanged.
          if (e is Galdezo.DAL.DalDuplicateException)
          {
            throw new Rest.RestDuplicateResourceException("Workspace with same name already exists.");
          }
          throw;
        }
      }
    }

    public override void Delete(EnvironmentContextToken context)
    {
      if (!Authorized(context, "Remove"))
        throw new Rest.RestAccessDeniedException();

      // Authorization is still checked first, but a non-persistent workspace has no stored record
      // to remove.
      if (!Persistent)
      {
        return;
      }

      DAL.Workspaces.Remove(data.Parent, data.UserName);
    }
  }


}
