/*
 * REST service rooted at /rest/v1 that turns on sessions, cross-domain and private-network access,
 * and allows the Range-related request headers. Each request gets a CacheScope stored under the
 * "cacheScope" key in BeginRequest, and EndRequest fetches that same key and disposes it, so the
 * two hooks depend on each other. RootAsync turns the session into the root service of the
 * session's zone.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.DAL;
namespace Galdezo.Agent.BLL
{


  public sealed class ServiceHandler : RestService
  {
    public ServiceHandler() : base("/rest/v1", Agent.ApiModel)
    {
      Session = true;
      CrossDomain = true;
      PrivateNetworkAccess = true;
      Headers.Add("Access-Control-Allow-Headers: Accept, Accept-Ranges, Accept-Encoding, Range");
    }

    public override RestTransaction StartTransaction()
    {
      return new RequestTransaction();
    }

    protected override void BeginRequest(RestRequestContext request)
    {
      // Outside a transaction, valid cached data may be used, while inside one the cache is
      // bypassed; read-only requests only read the cache.
      request.SetData("cacheScope", new CacheScope(request.Transaction == null ? CacheBehavior.Valid : CacheBehavior.Bypass, request.ReadOnly ? CacheAccess.Read : CacheAccess.ReadWrite));
    }

    protected override void EndRequest(RestRequestContext request)
    {
      request.GetData<CacheScope>("cacheScope").Dispose();
    }

    protected override Task<object> RootAsync(object session)
    {
      // The session is checked in order: none gives 403, a stored exception is rethrown, and then
      // a missing token and an expired token each raise their own exception.
      if (session == null) throw new RestException(HttpStatusCode.Forbidden, "Liq-CAT-0001", "Authentication or authorization required to execute this operation");
      if (session is Exception exception) throw exception;

      EnvironmentContextToken environment = session as EnvironmentContextToken;
      if (environment == null || environment.Token == null) throw new RestMissingTokenException();
      if (!environment.Token.IsCurrent) throw new RestExpiredTokenException();

      return System.Threading.Tasks.Task.FromResult<object>(environment.Zone.RootService);
    }
  }
}
