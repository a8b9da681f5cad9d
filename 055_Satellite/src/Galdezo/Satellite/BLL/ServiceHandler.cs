using System.Threading.Tasks;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Satellite.DAL;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Handles all the requests on the network.
  /// </summary>
  public class ServiceHandler : RestService
  {
    /// <summary>
    /// Our service root object.
    /// </summary>
    private readonly ServiceRootManagement root = new ServiceRootManagement();

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceHandler" /> class.
    /// </summary>
    public ServiceHandler() : base("Galdezo CMS API", Database.Model)
    {
      this.CrossDomain = false;
    }

    /// <summary>
    /// Starts the transaction and returns the appropriate object for it.
    /// </summary>
    /// <returns>The transaction that has been started for this implementation.</returns>
    public override RestTransaction StartTransaction()
    {
      return new RequestTransaction();
    }

    /// <summary>
    /// Initialize the request.
    /// </summary>
    /// <param name="request">The request being sent.</param>
    protected override void BeginRequest(RestRequestContext request)
    {
      request.SetData("cache-scope", new CacheScope(request.Transaction == null ? CacheBehavior.Valid : CacheBehavior.Bypass, request.ReadOnly ? CacheAccess.Read : CacheAccess.ReadWrite, QueryOptions.None));
    }

    /// <summary>
    /// Called when the request has ended.
    /// </summary>
    /// <param name="request">The request ending.</param>
    protected override void EndRequest(RestRequestContext request)
    {
      request.GetData<CacheScope>("cache-scope").Dispose();
    }

    /// <summary>
    /// Gets the root object.
    /// </summary>
    /// <returns>The root object for the request.</returns>
    protected override Task<object> RootAsync(object session)
    {
      var token = session as EnvironmentContext;
      if (token == null || token.Token == null)
      {
        throw new RestMissingTokenException();
      }

      if (token.Zone != null)
      {
        return Task.FromResult((object)token.Zone.RootSession);
      }
      return Task.FromResult((object)root);
    }
  }
}
