/*
 * Wraps a validated set of JWT claims in typed token objects and decides whether a REST request is
 * allowed by the token's access rules. The base constructor reads the common claims: expiry,
 * environment and an optional list of permissions. It also builds each permission's path regex
 * once. Each subclass constructor runs after the base one and then reads its own required claims,
 * throwing ArgumentException when one is absent. VerifyPermission later checks an incoming request
 * against the permissions that were prepared at construction.
 */
using System;
using Galdezo.Json;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Galdezo.Server.BLL
{
  using Galdezo.Jwt;
  using Galdezo.Rest;
  using global::System.Collections;
  using global::System.Globalization;

  /// <summary>
  /// One access rule: an HTTP method plus an optional path pattern, deserialized from the short
  /// JSON names "rqm" and "rqp".
  /// </summary>
  [JsonObject]
  public class AccessTokenPermission
  {
    [JsonProperty(Name = "rqm")]
    public RestMethodType method;
    [JsonProperty(Name = "rqp")]
    public string path;
    /// <summary>
    /// Never deserialized; the AccessToken constructor fills it from path, and it stays null when
    /// path is null, which VerifyPermission treats as matching any path.
    /// </summary>
    internal Regex regexPath = null;
  }


  /// <summary>
  /// Base of all token kinds; Type is supplied by each subclass.
  /// </summary>
  [RestResource]
  public abstract class AccessToken
  {
    /// <summary>
    /// Stays null for tokens built with the parameterless constructor, so Claims then returns null
    /// as well.
    /// </summary>
    protected JwtClaimsSet claims = null;

    #region Constructors
    /// <summary>
    /// Used by tokens that carry no claims; an empty permission list makes VerifyPermission allow
    /// every request.
    /// </summary>
    protected AccessToken()
    {

      this.Permissions = new AccessTokenPermission[0];
    }

    protected AccessToken(JwtClaimsSet claims)
    {
      this.claims = claims;

      if (this.claims.TryGetValue("exp", out Object expires))
      {
        DateTime date;

        // A date string is tried first and normalised to UTC; a plain number is tried next.
        if (DateTime.TryParse(expires?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date))
        {
          this.Expires = date;
        }
        else if (double.TryParse(expires?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
        {
          this.Expires = DateTime.UnixEpoch.AddSeconds(seconds);
        }
        else
        {
          // An unreadable or absent expiry becomes DateTime.MaxValue, so Expired never turns true
          // for such a token.
          this.Expires = DateTime.MaxValue;
        }
      }
      else
      {
        this.Expires = DateTime.MaxValue;
      }

      if (this.claims.TryGetValue("env", out Object environment))
      {
        // This overload is case-sensitive and also accepts numeric strings; anything unrecognised
        // or missing falls back to Web.
        if (Enum.TryParse(environment?.ToString(), out EnvironmentType env))
        {
          this.Environment = env;
        }
        else
        {
          this.Environment = EnvironmentType.Web;
        }
      }
      else
      {
        this.Environment = EnvironmentType.Web;
      }

      // The rules are only read when the claim holds a list; any other shape leaves the token with
      // no rules, which grants full access.
      if (this.claims.TryGetValue("acl", out Object accessRules) && accessRules is IList)
      {
        this.Permissions = JsonSerializer.FromJSON<AccessTokenPermission[]>(accessRules);
      }
      else
      {
        this.Permissions = new AccessTokenPermission[0];
      }

      // Prepare permission regex
      foreach (var permission in this.Permissions)
      {
        if (permission.path != null)
        {
          // The path is regex-escaped, passed through two literal string Replace calls and
          // anchored with ^ and $. The result must therefore match the whole request path,
          // ignoring case. Compiling it here means each request only runs IsMatch.
          permission.regexPath = new Regex("^" + Regex.Escape(permission.path).Replace(@"\*+", ".*").Replace(@"\:[a-z][a-z\.\-0-9]*[a-z0-9\.]+", @"([0-9a-z]+-)+[0-9A-Za-z]+") + "$", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }
      }
    }
    #endregion Constructors
    #region Properties
    [RestProperty]
    public abstract TokenType Type { get; }
    [RestProperty]
    public DateTime Expires { get; }
    /// <summary>
    /// Compares against UtcNow, which fits the UTC adjustment applied when Expires was parsed.
    /// </summary>
    public bool Expired
    {
      get
      {
        return DateTime.UtcNow > Expires;
      }
    }

    [RestProperty]
    public EnvironmentType Environment { get; }
    #endregion Properties

    /// <summary>
    /// Exposes the underlying claim set without allowing changes.
    /// </summary>
    public IReadOnlyDictionary<string, Object> Claims { get => claims; }
    public AccessTokenPermission[] Permissions { get; }

    #region Methods
    /// <summary>
    /// Grants access when the token has no rules at all, or when at least one rule has the same
    /// method and either no path pattern or a pattern matching the request path. The first matching
    /// rule ends the search. A token with rules, none of which match, is denied.
    /// </summary>
    internal virtual bool VerifyPermission(RestRequestContext request)
    {
      if (Permissions.Length == 0)
      {
        return true;
      }

      foreach (AccessTokenPermission permission in Permissions)
      {
        if (
             permission.method == request.Method

             &&
             (permission.regexPath == null
              ||
              permission.regexPath.IsMatch(request.Path.ToString()) == true
             )
           )
        {
          return true;
        }
      }

      return false;
    }
    #endregion Methods

  }

  /// <summary>
  /// Requires "req" and "usr" to be present and non-null. "sta" must be present but may hold null.
  /// "aut" is optional.
  /// </summary>
  public class AccessTokenAuthentication : AccessToken
  {
    private readonly String request;
    private readonly String state;
    private readonly String user;
    private readonly Guid authenticator;

    public override TokenType Type
    {
      get { return TokenType.Authentication; }
    }
    public String Request { get { return request; } }

    public String State { get { return state; } }
    public String User { get { return user; } }
    public Guid Authenticator { get { return authenticator; } }

    internal AccessTokenAuthentication(JwtClaimsSet c) : base(c)
    {
      if (c.TryGetValue("req", out Object _request) && _request != null)
      {
        this.request = _request.ToString();
      }
      else
      {
        throw (new ArgumentException("Request id is missing", "accessToken"));
      }

      if (c.TryGetValue("sta", out Object _state))
      {
        this.state = _state?.ToString();
      }
      else
      {
        throw (new ArgumentException("State is missing", "accessToken"));
      }

      if (c.TryGetValue("usr", out Object _user) && _user != null)
      {
        this.user = _user.ToString();
      }
      else
      {
        throw (new ArgumentException("User is missing", "accessToken"));
      }

      // A missing, null or non-GUID authenticator silently becomes Guid.Empty instead of failing.
      if (c.TryGetValue("aut", out Object _authenticator) && _authenticator != null && Guid.TryParse(_authenticator.ToString(), out Guid authenticator))
      {
        this.authenticator = authenticator;
      }
      else
      {
        this.authenticator = Guid.Empty;
      }
    }
  }

  /// <summary>
  /// All three of "dev", "ses" and "zid" are required.
  /// </summary>
  public class AccessTokenDevice : AccessToken
  {
    private readonly Guid deviceID;
    private readonly Guid sessionID;
    private readonly Guid zoneID;
    public override TokenType Type
    {
      get { return TokenType.Device; }
    }
    public Guid DeviceID { get { return deviceID; } }
    public Guid ZoneID { get { return zoneID; } }

    [RestProperty]
    public Guid SessionID { get { return sessionID; } }
    internal AccessTokenDevice(JwtClaimsSet c) : base(c)
    {
      if (c.TryGetValue("dev", out Object devID) && devID != null)
      {
        // Guid.Parse throws FormatException when a present claim is not GUID text, so malformed
        // values fail differently from missing ones.
        this.deviceID = Guid.Parse(devID.ToString());
      }
      else
      {
        throw (new ArgumentException("DeviceID is missing", "accessToken"));
      }

      if (c.TryGetValue("ses", out Object sesID) && sesID != null)
      {
        this.sessionID = Guid.Parse(sesID.ToString());
      }
      else
      {
        throw (new ArgumentException("SessionID is missing", "accessToken"));
      }

      if (c.TryGetValue("zid", out Object zID) && zID != null)
      {
        this.zoneID = Guid.Parse(zID.ToString());
      }
      else
      {
        throw (new ArgumentException("ZoneID is missing", "accessToken"));
      }
    }
  }

  /// <summary>
  /// "sid" is required, while "zid" is optional and leaves ZoneID null when absent or null.
  /// </summary>
  public class AccessTokenReporting : AccessToken
  {
    private readonly Guid? zoneID = null;
    private readonly Guid systemID;
    public override TokenType Type
    {
      get { return TokenType.Reporting; }
    }
    public Guid? ZoneID { get { return zoneID; } }
    public Guid SystemID { get { return systemID; } }
    internal AccessTokenReporting(JwtClaimsSet c) : base(c)
    {
      if (c.TryGetValue("sid", out Object sysID) && sysID != null)
      {
        this.systemID = Guid.Parse(sysID.ToString());
      }
      else
      {
        throw (new ArgumentException("SystemID is missing", "accessToken"));
      }

      if (c.TryGetValue("zid", out Object zID))
      {
        if (zID != null)
        {
          this.zoneID = Guid.Parse(zID.ToString());
        }
      }
    }
  }

  /// <summary>
  /// Both "srv" and "zid" are required.
  /// </summary>
  public class AccessTokenSatellite : AccessToken
  {
    private readonly Guid serverID;
    private readonly Guid zoneID;
    public override TokenType Type
    {
      get { return TokenType.Satellite; }
    }
    public Guid ZoneID { get { return zoneID; } }
    public Guid ServerID { get { return serverID; } }
    internal AccessTokenSatellite(JwtClaimsSet c) : base(c)
    {
      if (c.TryGetValue("srv", out Object srvID) && srvID != null)
      {
        this.serverID = Guid.Parse(srvID.ToString());
      }
      else
      {
        throw (new ArgumentException("ServerID is missing", "accessToken"));
      }

      if (c.TryGetValue("zid", out Object zID) && zID != null)
      {
      }
      else
      {
        throw (new ArgumentException("ZoneID is missing", "accessToken"));
      }

      // zID is definitely assigned here because TryGetValue's out parameter is always set, and the
      // else branch above throws.
      this.zoneID = Guid.Parse(zID.ToString());
    }
  }

  /// <summary>
  /// "srv" and "sid" are required; "zid" is optional and nullable, as in AccessTokenReporting.
  /// </summary>
  public class AccessTokenServer : AccessToken
  {
    private readonly Guid? zoneID = null;
    private readonly Guid serverID;
    private readonly Guid systemID;
    public override TokenType Type
    {
      get { return TokenType.Server; }
    }
    public Guid? ZoneID { get { return zoneID; } }
    public Guid ServerID { get { return serverID; } }
    public Guid SystemID { get { return systemID; } }
    internal AccessTokenServer(JwtClaimsSet c) : base(c)
    {
      if (c.TryGetValue("srv", out Object srvID) && srvID != null)
      {
        this.serverID = Guid.Parse(srvID.ToString());
      }
      else
      {
        throw (new ArgumentException("ServerID is missing", "accessToken"));
      }

      if (c.TryGetValue("sid", out Object sysID) && sysID != null)
      {
        this.systemID = Guid.Parse(sysID.ToString());
      }
      else
      {
        throw (new ArgumentException("SystemID is missing", "accessToken"));
      }

      if (c.TryGetValue("zid", out Object zID))
      {
        if (zID != null)
        {
          this.zoneID = Guid.Parse(zID.ToString());
        }
      }
    }
  }

  /// <summary>
  /// Built without claims, so it has no permission rules and VerifyPermission allows every request.
  /// </summary>
  public class AccessTokenSystem : AccessToken
  {
    public override TokenType Type
    {
      get { return TokenType.System; }
    }

    internal AccessTokenSystem() : base()
    { }

  }

  /// <summary>
  /// Requires "zid" and "ses", both as GUID text.
  /// </summary>
  public class AccessTokenUser : AccessToken
  {
    private readonly Guid zoneID;
    private readonly Guid sessionID;
    private readonly String userID;
    public override TokenType Type
    {
      get { return TokenType.User; }
    }
    public Guid ZoneID { get { return zoneID; } }

    [RestProperty]
    public Guid SessionID { get { return sessionID; } }
    public String UserID { get { return userID; } }
    internal AccessTokenUser(JwtClaimsSet c) : base(c)
    {
      if (c.TryGetValue("zid", out Object zID) && zID != null)
      {
        this.zoneID = Guid.Parse(zID.ToString());
      }
      else
      {
        throw (new ArgumentException("ZoneID is missing", "accessToken"));
      }

      if (c.TryGetValue("ses", out Object sesID) && sesID != null)
      {
      }
      else
      {
        throw (new ArgumentException("SessionID is missing", "accessToken"));
      }

      this.sessionID = Guid.Parse(sesID.ToString());

    }
  }
}
