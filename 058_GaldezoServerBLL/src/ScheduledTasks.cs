using System;
using System.Collections.Generic;
using Galdezo.Common;
using Galdezo.Cache;

using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
  public class ScheduledTasks : EntitySet<Guid, ScheduledTask>
  {
    readonly Guid _parentId;
    readonly HashSet<Guid> _ids;

    private ScheduledTasks(Guid[] ids) 
    {
      _parentId = ids[0];
      _ids      = new HashSet<Guid>(ids);
    }

    private static readonly EntityCache<Guid, Galdezo.Server.DAL.ScheduledTask, ScheduledTask> _Cache = new EntityCache<Guid, Galdezo.Server.DAL.ScheduledTask, ScheduledTask>(14400, 64);

    /// <summary>
    /// Retrieve the instance of scheduled tasks related to an object.
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>  
    internal static ScheduledTasks Instance(params Guid[] ids)
    {
      return Galdezo.Common.Singleton<Guid, ScheduledTasks>.Instance(ids[0], ((c) => new ScheduledTasks(ids)));
    }

    /// <summary>
    /// Parent Entity of security configuration
    /// </summary>
    protected override IEntity Parent
    {
      get { return Entities.Get(EnvironmentContext.Current?.Elevated, _parentId, CacheBehavior.Default, CacheAccess.Read); }
    }

    /// <summary>
    /// Check based on action if the context is allowed to retrieve security points
    /// </summary>
    /// <param name="environment"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
    {
      if (_parentId.Equals(Database.System.ID))
      {
        if (action.Equals("Task.Read") is false)
          return false;
      }
      return base.IsAuthorized(environment, action);
    }

    /// <summary>
    /// Add a scheduled task to the database
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entity"></param>
    public override void Add(EnvironmentContext context, ScheduledTask entity)
    {
      if (entity.ParentID.Equals(Guid.Empty) is false)
        throw new ArgumentException(I._("Scheduled tasks parent in create procedure is not set, check code hints"), nameof(entity));

      if (_parentId.Equals(Database.System.ID))
        throw new RestAccessDeniedException();

      entity.ParentID = _parentId;
      entity.Commit(context);
    }

    /// <summary>
    /// Lookup a entity by its reference
    /// </summary>
    /// <param name="context"></param>
    /// <param name="id"></param>
    /// <param name="behavior"></param>
    /// <param name="access"></param>
    /// <returns>An entity or null if nothing was found</returns>  
    internal static ScheduledTask Lookup(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
    {
      var entity = _Cache.Get(Galdezo.Server.DAL.ScheduledTasks.Get(id, behavior, access));
      if (entity is null)
        return null;

      if (entity.Authorized(context, "Task.Read") is false)
        throw new RestAccessDeniedException();

      return entity;
    }

    /// <summary>
    /// Find a entity by its reference
    /// </summary>
    /// <param name="context"></param>
    /// <param name="id"></param>
    /// <param name="behavior"></param>
    /// <param name="access"></param>
    /// <returns>An entity or null if nothing was found</returns>  
    public override ScheduledTask Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
    {
      var entity = _Cache.Get(Galdezo.Server.DAL.ScheduledTasks.Get(id, behavior, access));
      if (entity is null)
        return null;

      if (_ids.Contains(entity.ParentID) is false)
        return null;

      if (entity.Authorized(context, "Task.Read") is false)
        throw new RestAccessDeniedException();

      return entity;
    }

    /// <summary>
    /// Find an entity
    /// </summary>
    /// <param name="context"></param>
    /// <param name="type"></param>
    /// <param name="behavior"></param>
    /// <param name="access"></param>
    /// <returns></returns>
    public ScheduledTask Find(EnvironmentContext context, string type, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var e in List(context, behavior, access))
      {
        if (e.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
          return e;
      }

      return null;
    }
    
    /// <summary>
    /// List all managed items
    /// </summary>
    /// <param name="context"></param>
    /// <param name="behavior"></param>
    /// <param name="access"></param>
    /// <returns></returns>
    public override IEnumerable<ScheduledTask> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var e in Authorized(context, "Task.Read", _Cache.List(Galdezo.Server.DAL.ScheduledTasks.List(_ids, behavior, access))))
        yield return e;
    }

    /// <summary>
    /// Trigger scheduled tasks manually.
    /// </summary>  
    internal static bool Trigger()
    {         
      try
      {
        using (var transaction = Galdezo.DAL.Database.BeginTransaction())
        {
          var task = Galdezo.Server.DAL.ScheduledTasks.Trigger(Database.ServerID);
          if (task is not null)
          {
            task.NextRun = ScheduledTask.NextScheduleExecution(task.LastRun.Value, task.Triggers);
            Galdezo.Server.DAL.ScheduledTasks.Modify(task);
          }

          transaction.Commit();

          if (task is not null)
          {
            LogManager.Write(LogLevel.Debug, "Next run of task '{0}' set to {1}.", task.ID, task.NextRun);
            return true;
          }
          else
          {
            return false;
          }
        }
      }
      catch (Exception e)
      {
        LogManager.Write(LogLevel.Error, "Caught unhandled exception while trying to trigger scheduled task, please see details for more info. {0}", e.ToString());
        return false;
      }
    }

    /// <summary>
    /// Prepares the scheduled tasks when the task processor starts.
    /// </summary>
    internal static void Start()
    {
      FixScheduledTask();
      ServerStartupTrigger();
    }

    /// <summary>
    /// Clears the last run of scheduled tasks whose task no longer exists.
    /// </summary>
    internal static void ClearProgress()
    {
      foreach (var task in Galdezo.Server.DAL.ScheduledTasks.List(CacheBehavior.Bypass, CacheAccess.ReadWrite))
      {
        if (task.LastRunTask is null || Galdezo.Server.DAL.Tasks.Get(task.LastRunTask.Value, CacheBehavior.Bypass, CacheAccess.Read) is not null)
          continue;

        task.LastRunTask = null;
        Galdezo.Server.DAL.ScheduledTasks.Modify(task);
      }
    }

    /// <summary>
    /// Corrects tasks with the date of the next run time not set.
    /// </summary>  
    internal static void FixScheduledTask()
    {
      foreach (var task in Galdezo.Server.DAL.ScheduledTasks.List(Galdezo.Cache.CacheBehavior.Bypass, Galdezo.Cache.CacheAccess.ReadWrite))
      {
        if (task.Enabled is false)
          continue;

        if (task.NextRun is not null)
          continue;

        try
        {
          task.NextRun = ScheduledTask.NextScheduleExecution(DateTime.UtcNow, task.Triggers);
          if (task.Changed().Contains(nameof(task.NextRun)))
            LogManager.Write(LogLevel.Info, "Task '{0}' next run time manually adjusted to '{1}' because of missing schedule information, due to unknown reasons.", task.ID, task.NextRun);

          Galdezo.Server.DAL.ScheduledTasks.Modify(task);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Check server startup concerns.
    /// </summary>  
    internal static void ServerStartupTrigger()
    {
      foreach (var task in _Cache.List(Galdezo.Server.DAL.ScheduledTasks.List(CacheBehavior.Fresh, CacheAccess.Read)))
      {
        if (task.Enabled is false)
          continue;

        if (task.TargetID is not null && task.TargetID.Value.Equals(Database.ServerID) is false)
          continue;

        foreach (var trigger in task.Triggers)
        {
          if (trigger.Type is not ScheduledTaskTriggerType.ServerStartup)
            continue;

          task.Start(EnvironmentContext.System, Database.ServerID);

          break;
        }
      }
    }
  }
}
