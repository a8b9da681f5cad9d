using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.Model;
using Galdezo.DAL;

namespace Galdezo.Server.BLL.Service
{
  /// <summary>
  /// Summary description for ServiceHandler.
  /// </summary>
  public class ServiceHandler : RestService
  {
    #region Construction

    /// <summary>
    /// Initializes a new instance of the service handler.
    /// </summary>
    public ServiceHandler()
      : base(ServiceConstants.ConfigNamespace, null)
    {
      // Load the service model for the current assembly.
      Model.Load(Assembly.GetAssembly(typeof(ServiceHandler)));
    }

    #endregion

    #region Methods override

    /// <summary>
    /// Gets called by the BeginRequest
    /// </summary>
    /// <param name="request"></param>
    protected override void BeginRequest(RestRequestContext request)
    {
      // Create a cache scope for the request.
      request.SetData<CacheScope>(ServiceContextTag.CacheScope, new CacheScope(CacheBehavior.Bypass, CacheAccess.Default, QueryOptions.None));
    }

    /// <summary>
    /// Gets called by the EndRequest.
    /// </summary>
    /// <param name="request">The request.</param>
    protected override void EndRequest(RestRequestContext request)
    {
      // Dispose of the cache scope.
      request.GetData<CacheScope>(ServiceContextTag.CacheScope).Dispose();
    }

    /// <summary>
    /// Gets called when a root response object needs to be created.
    /// </summary>
    /// <returns>A valid object.</returns>
    protected override Task<object> RootAsync(object session)
    {
      EnvironmentContext context = session as EnvironmentContext;

      // Validate the token of the session.
      if (context == null || context.Token == null || context.Token.Type == TokenType.Authentication)
        throw new RestMissingTokenException();

      if (context.Token.Expired)
        throw new RestExpiredTokenException();

      if (context.Token.Environment != EnvironmentType.API)
        throw new RestAccessDeniedException("Access denied.");

      return global::System.Threading.Tasks.Task.FromResult<object>(new Zone(context.Zone));
    }

    #endregion
  }
}
