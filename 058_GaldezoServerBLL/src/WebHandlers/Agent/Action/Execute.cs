/*
 * Handles an agent POST that runs an action inside a workspace session. It checks the method, the
 * device token, the JSON body, and that the zone is enabled with an Active or OverUsage license.
 * It then loads the action and the workspace session and runs the action under a token bound to
 * that workspace. The reply is an empty ExecuteResponse, gzipped when the client accepts gzip. Any
 * exception becomes a ResponseBase carrying a fault, still sent with status 200, and the response
 * is closed in every case.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Galdezo.API.Server.V2;
using static Galdezo.API.Server.V2.Agent.Action;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.WebServer;

namespace Galdezo.Server.BLL.WebHandlers.Agent.Action
{
  public class Execute : RequestHandler
  {
    public Execute()
      : base("")
    {
      SessionCookie = true;
    }

    protected override void HandleRequest(HttpContext httpContext, EnvironmentContext deviceContext)
    {
      HttpRequest request = httpContext.Request;
      HttpResponse response = httpContext.Response;
      // Every lookup inside this scope uses CacheBehavior.Fresh.
      using (new CacheScope(CacheBehavior.Fresh, CacheAccess.Default, QueryOptions.None))
      {
        try
        {
          // Validate request
          if (request.Method != "POST")
            throw new FaultException(FaultCode.NotSupported);

          // Validate token
          if (deviceContext == null || deviceContext.Token == null)
            throw new FaultException(FaultCode.NoSession);

          if (!(deviceContext.Token is AccessTokenDevice))
            throw new FaultException(FaultCode.AccessDenied);

          // Validate zone and license
          Zone deviceZone = deviceContext.Zone;

          // A body that deserializes to null is rejected as NotSupported, and this happens before
          // the zone and license checks.
          ExecuteRequest executeRequest = JsonSerializer.FromStream<ExecuteRequest>(request.InputStream);
          if (executeRequest == null)
            throw new FaultException(FaultCode.NotSupported);

          if (deviceZone == null || !deviceZone.Enabled || deviceZone.License == null || (deviceZone.License.State != GaldezoLicenseState.Active && deviceZone.License.State != GaldezoLicenseState.OverUsage))
            throw new FaultException(FaultCode.AccessDenied);

          ExecuteResponse executeResponse = new ExecuteResponse();

          // The action is fetched through the elevated form of the current context, not through
          // the device context.
          global::Galdezo.Server.BLL.Action action = Entities.Get<global::Galdezo.Server.BLL.Action>(EnvironmentContext.Current.Elevated, executeRequest.actionId, CacheBehavior.Fresh, CacheAccess.Default);

          if (action == null)
            throw new FaultException(FaultCode.ActionNotFound);

          // A missing sessionId, a session not found in the device's zone, or a session that is
          // not a workspace all end in AccessDenied.
          Session workspace = executeRequest.sessionId.HasValue ? deviceZone.Sessions.Get(executeRequest.sessionId.Value, CacheBehavior.Fresh, CacheAccess.Default) : null;

          if (workspace == null || workspace.Type != EntityType.Workspace)
            throw new FaultException(FaultCode.AccessDenied);

          // The new token ties the device context to the workspace, and the action runs under that
          // token.
          EnvironmentContextToken token = (deviceContext as EnvironmentContextToken).Create(workspace);

          action.Execute(new PackageContext(token), CacheBehavior.Fresh);

          response.ContentType = "application/json; charset=utf-8";
          response.StatusCode = HttpStatusCode.OK;

          Stream stream = response.OutputStream;

          // Gzip is used only when Accept-Encoding contains "gzip". A missing header yields null,
          // which does not equal true.
          if (request.Headers.Get("Accept-Encoding")?.Contains("gzip") == true)
          {
            response.AddHeader("Content-Encoding", "gzip");
            stream = new GZipStream(stream, CompressionMode.Compress);
          }

          // Disposing the stream after serializing finishes the gzip data before the response is
          // closed.
          using (stream)
            JsonSerializer.ToStream(executeResponse, stream);
        }
        catch (Exception exception)
        {
          // Errors are reported in the JSON body rather than through the HTTP status, and this
          // reply is never gzipped.
          ResponseBase responseBase = new ResponseBase();
          responseBase.fault = new ResponseFault(exception);
          response.ContentType = "application/json; charset=utf-8";
          response.StatusCode = HttpStatusCode.OK;
          JsonSerializer.ToStream(responseBase, response.OutputStream);
        }
        finally
        {
          // Errors raised while closing the response are ignored.
          try { response.Close(); }
          catch { }
        }
      }
    }
  }
}
