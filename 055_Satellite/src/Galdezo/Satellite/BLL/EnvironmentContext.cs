using System;

using Galdezo.Cache;
using Galdezo.DAL;

using Galdezo.Jwt;
using Galdezo.Rest;
using Galdezo.WebServer;
using Galdezo.Satellite.DAL;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The ambient context that defines the environment explicitly.
  /// </summary>
  public class EnvironmentContext
  {
    /// <summary>
    /// The occupied token.
    /// </summary>
    public AccessToken Token { get; private set; }

    /// <summary>
    /// The acccess zone.
    /// </summary>
    public Zone Zone { get; private set; }

    /// <summary>
    /// The current context.
    /// </summary>
    public static EnvironmentContext Current
    {
      get { return EnvironmentScope.ActiveContext; }
    }

    /// <summary>
    /// The system context.
    /// </summary>
    public static EnvironmentContext System
    {
      get { return (EnvironmentScope.ActiveContext != null ? EnvironmentScope.ActiveContext.Elevated : null) ?? new EnvironmentContext(Tokens.SystemAccessToken); }
    }

    /// <summary>
    /// The scope of the environment.
    /// </summary>
    public EnvironmentScope Scope { get; set; }

    /// <summary>
    /// The elevated version of this context.
    /// </summary>
    public EnvironmentContext Elevated
    {
      get { return elevated ?? (elevated = new EnvironmentContext(Tokens.SystemAccessToken) { Scope = Scope, Zone = Zone }); }
    }

    private EnvironmentContext elevated;

    /// <summary>
    /// Initializes a new instance of the <see cref="EnvironmentContext" /> class.
    /// </summary>
    private EnvironmentContext() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="EnvironmentContext" /> class.
    /// </summary>
    /// <param name="token">The token.</param>
    private EnvironmentContext(AccessToken token)
    {
      Token = token;
    }

    /// <summary>
    /// Gets the environment.
    /// </summary>
    /// <param name="request">The request to handle.</param>
    /// <returns>The created environment or null if this request does not hold one.</returns>
    public static EnvironmentContext Get(HttpRequest request)
    {
      var authorization = request.Headers["Authorization"];

      // Ensure that the query gets priority.
      JsonWebToken token = null;
      Zone zone = null;
      if (!string.IsNullOrEmpty(request.QueryString["token"]))
      {
        token = JsonWebToken.Parse(request.QueryString["token"]);
      }

      if (token == null && authorization != null && authorization.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase))
      {
        token = JsonWebToken.Parse(authorization.Substring(7).Trim());
      }

      // Enusre that this is a signed token.
      var signed = token as JsonWebSignature;
      if (signed == null)
      {
        return null;
      }

      // Create the authentication mechanisam based on the 'zid' claim existing or not. We make sure to handle
      // some variations of the guid just to ensure that we have a valid object.
      object key;
      if (token.Claims.TryGetValue("zid", out key) && Guid.TryParse(key != null ? key.ToString() : null, out var zid))
      {
        // Find the zone and ensure that it is enabled.
        zone = Zones.Resolve(System, zid, CacheBehavior.Fresh, CacheAccess.Read);
        if (zone == null)
        {
          throw new RestForbiddenException("Enterprise gerätung konnte nicht gefunden werden.", "Die angegebene Enterprise Gerätung konnte nicht gefunden werden sicher dass die angegebene ID zu einem existierenden Objekt gehört.");
        }

        // If the zone is not enabled, we forbid the request with a specific tag so that the client knows what's wrong.
        if (!zone.Enabled)
        {
          throw new RestForbiddenException("Enterprise gerätung ist deaktiviert.", "Die angegebene Enterprise Gerätung ist gültig aber deaktiviert. Kontaktieren sie ihren Galdezo Contentmanagement Enterprise Servicehändler.");
        }
        return new EnvironmentContext(zone?.Tokens.ParseAccessToken(signed)) { Zone = zone };
      }
      return new EnvironmentContext(Database.Tokens.ParseAccessToken(signed));
    }
  }
}
