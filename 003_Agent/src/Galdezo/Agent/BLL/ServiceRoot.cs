/*
 * REST resource that exposes one zone as the API root. Its ID, Parent and Tasks come from the
 * zone, while Sessions and Modules are read from Agent-wide state rather than from the zone. Each
 * action reads the EnvironmentContextToken from the request session. GetMetadata asks the user
 * host for metadata. The three select actions each build a SelectPath task of a different kind,
 * start it on the zone's task list and return the task without waiting for it.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Rest;
using Galdezo.Json;
using Galdezo.Logger;
namespace Galdezo.Agent.BLL
{


  [RestResource]
  public sealed class ServiceRoot : Entity<Guid>
  {
    private readonly Zone zone;

    public override Guid ID
    {
      get { return this.zone.ID; }
    }

    public override Entity Parent
    {
      get { return this.zone.Parent; }
    }

    [RestProperty]
    public Zone Zone
    {
      get { return this.zone; }
    }

    [RestProperty]
    public UserSessions Sessions
    {
      get { return Agent.Sessions; }
    }

    [RestProperty]
    public Tasks Tasks
    {
      get { return this.zone.Tasks; }
    }

    [RestProperty]
    public Modules Modules
    {
      get { return Agent.LoadedModules; }
    }

    internal ServiceRoot(Zone zone)
    {
      this.zone = zone;
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Dictionary<string, object> GetMetadata(RestRequestContext request, string path)
    {
      EnvironmentContextToken environment = request.Session as EnvironmentContextToken;
      // A missing token or user host is logged and reported as a bad request rather than surfacing
      // as a null reference.
      if (environment?.UserHost == null) { LogManager.Write(Galdezo.Logger.LogLevel.Error, "Unable to find udf resource decleration file"); throw new RestBadRequestException("Unable to get meta-data from auth config"); }
      // The path is expanded through the environment's variables before the lookup, and a null
      // result is also treated as a bad request.
      Dictionary<string, object> metaData = environment.UserHost.GetMetadata(new ExecuteContext(environment), environment.Variables.Parse(path));
      if (metaData == null) throw new RestBadRequestException("Unable to get meta-data from auth config");
      return metaData;
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task SelectFile(RestRequestContext request, string title = null, string filter = null, bool followLinks = true, bool expandPackages = false)
    {
      EnvironmentContextToken environment = request.Session as EnvironmentContextToken;
      // File selection never passes the create flag; followLinks and expandPackages come from the
      // caller.
      SelectPath task = new SelectPath(new ExecuteContext(environment), SelectPathType.File, title, filter, false, followLinks, expandPackages);
      environment.Zone.Tasks.Start(task);
      return task;
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task SelectPath(RestRequestContext request, string title = null, bool create = false)
    {
      EnvironmentContextToken environment = request.Session as EnvironmentContextToken;
      // Path selection takes no filter, always follows links and never expands packages; only
      // create comes from the caller.
      SelectPath task = new SelectPath(new ExecuteContext(environment), SelectPathType.Path, title, null, create, true, false);
      environment.Zone.Tasks.Start(task);
      return task;
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task SelectIcon(RestRequestContext request, string title = null, string filter = null)
    {
      EnvironmentContextToken environment = request.Session as EnvironmentContextToken;
      // Icon selection uses the caller's filter but never creates, always follows links and never
      // expands packages.
      SelectPath task = new SelectPath(new ExecuteContext(environment), SelectPathType.Icon, title, filter, false, true, false);
      environment.Zone.Tasks.Start(task);
      return task;
    }
  }
}
