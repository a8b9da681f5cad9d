/*
 * Manages the identity sources of one zone and routes each login, federated authorization, logout
 * and code or token check to the source named by the prefix before the first backslash in the user
 * name. Authenticate also counts failed password and HTTP logins per zone and user in a shared
 * dictionary and enforces the source's lockout policy, padding failures to a fixed delay. Each
 * zone has a built-in "Local" source with the empty GUID, whose data record Fetch rebuilds from
 * the zone's identity settings and caches per zone. Stored sources come from the data layer and
 * are turned into plugin subclasses by CreateEntity. List yields the stored sources first and the
 * local one last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Rest;
using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
  public class IdentitySources : EntitySet<Guid, IdentitySource>
  {
    #region BruteForceAttempt
    /// <summary>
    /// Failure counter for one zone and user key; Failed is changed through Interlocked,
    /// LastAttempt holds the ticker value of the latest failure.
    /// </summary>
    private class BruteForceAttempt
    {
      internal int Failed;
      internal long LastAttempt;
    }
    /// <summary>
    /// Keys embed the zone id, so one static dictionary serves every zone.
    /// </summary>
    private static readonly CacheDictionary<string, BruteForceAttempt> _bruteforce = new CacheDictionary<string, BruteForceAttempt>(8 * 3600, extendLife: true);
    #endregion

    #region Static
    #region Fields
    /// <summary>
    /// Holds the generated local source record per zone id, filled and refreshed by Fetch.
    /// </summary>
    private static readonly CacheProvider<Guid, DAL.IdentitySource> _cacheIdentitySource;
    #region ClassRegistry
    /// <summary>
    /// Keys are the lower-cased last namespace segment of each plugin subclass and are matched
    /// against the record's Type string; two plugins sharing a segment would make Add throw in the
    /// static constructor.
    /// </summary>
    private static readonly Dictionary<string, Type> _classMap;
    #endregion
    #region CreateEntity
    private static readonly EntityCache<Guid, DAL.IdentitySource, IdentitySource> _entity;
    #endregion
    #endregion
    #region Methods
    /// <summary>
    /// Returns one shared IdentitySources per zone id, created on first request.
    /// </summary>
    internal static IdentitySources Instance(Guid zoneid)
    {
      return Singleton<Guid, IdentitySources>.Instance(zoneid, id => new IdentitySources(id));
    }
    #endregion

    #region Constructor
    static IdentitySources()
    {
      _cacheIdentitySource = new CacheProvider<Guid, DAL.IdentitySource>(
        null,
        Fetch,
        2000,
        cleaninterval: 86400,
        timeout: 3000);
      _classMap = new Dictionary<string, Type>(8);
      _entity = new EntityCache<Guid, DAL.IdentitySource, IdentitySource>(
        86400,
        64,
        CreateEntity);

      Type tidentitysource = typeof(IdentitySource);
      foreach (Type type in PluginSystem.GetClasses(tidentitysource, true))
      {
        // A class in namespace A.B.Ldap registers as "ldap"; a namespace without dots registers
        // under its whole lower-cased name.
        _classMap.Add(type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1).ToLower(), type);
      }
    }

    private IdentitySources(Guid parentID)
    {
      ParentID = parentID;
    }
    #endregion
    #endregion

    #region Authentication
    public User Authenticate(
      AuthenticationMethod method,
      string username,
      string password,
      bool enableBlocking = true)
    {
      // The key looks like "<zone guid>#user#domain\name" in lower case, cut to 200 characters so
      // very long names still map to a bounded key.
      string attemptindex = (ParentID.ToString() + "#user#" + username).ToLower();
      if (attemptindex.Length > 200) attemptindex = attemptindex.Substring(0, 200);
      DateTime start = DateTime.UtcNow;
      Exception except = null;
      User user = null;
      // Policy Duration and ResetInterval are multiplied by 1000 against this ticker, and Duration
      // / 60 is shown as minutes, so the ticker is treated as milliseconds and the policy values
      // as seconds.
      long time = CacheTicker.Current;
      IdentitySource source = Instance(username);
      if (source == null)
      {
        // An unknown source prefix waits and answers with the same text as a wrong password.
        Thread.Sleep(2000);
        throw new RestBadRequestException("Invalid username or password");
      }

      var blocking = source.AccountLockoutPolicy;
      // Lockout applies only when the caller allows it, the source's policy is enabled and the
      // method is HTTP or Login.
      bool checkBlocking =
        enableBlocking &&
        blocking?.Enabled == true &&
        (method == AuthenticationMethod.HTTP || method == AuthenticationMethod.Login);

      // Locked when Failed has reached Threshold and the last failure lies within Duration; with
      // Threshold 5 and Duration 900, a fifth failure at t rejects attempts until t + 900000 with
      // "15 minutes". Rejected attempts do not update LastAttempt.
      if (checkBlocking &&
        _bruteforce.TryGetValue(attemptindex, out BruteForceAttempt entry) &&
        entry.Failed >= blocking.Threshold &&
        entry.LastAttempt > time - blocking.Duration * 1000)
      {
        Thread.Sleep(2000);
        throw new RestBadRequestException(string.Format("Account locked. Please try again in {0} minutes.", blocking.Duration / 60));
      }

      // The exception is held back so failure counting and the delay run before it reaches the
      // caller.
      try
      {
        user = AuthenticateUser(source, method, username, password);
      }
      catch (Exception e)
      {
        except = e;
      }

      if (user == null || except != null)
      {
        if (checkBlocking)
        {
          if (!_bruteforce.TryGetValue(attemptindex, out entry))
            _bruteforce[attemptindex] = entry = new BruteForceAttempt();
          // A failure within ResetInterval of the previous one adds to the count; a later failure
          // restarts it at 1.
          if (entry.LastAttempt > time - blocking.ResetInterval * 1000) Interlocked.Increment(ref entry.Failed);
          else Interlocked.Exchange(ref entry.Failed, 1);
          entry.LastAttempt = time;
        }

        //Fixed interval to prevent username-password brute force
        double ms = (DateTime.UtcNow - start).TotalMilliseconds;
        // Pads the failure to 2000 ms total, or 5000 ms when blocking is disabled; a failure after
        // 300 ms sleeps 1700 ms, or 4700 ms without blocking. Failures already taking 2000 ms or
        // more are not padded.
        if (ms < 2000) Thread.Sleep((!enableBlocking ? 5000 : 2000) - (int)ms);
      }

      if (except != null) throw except;
      return user;
    }

    private User AuthenticateUser(IdentitySource source, AuthenticationMethod method, string username, string password)
    {
      // Only a null password is rejected; Federated and NTLM may pass none. The source receives
      // the name after the first backslash.
      if (!source.Methods.Contains(method)) throw new RestBadRequestException("Auth method not allowed for specific source");
      if (password == null &&
          method != AuthenticationMethod.Federated &&
          method != AuthenticationMethod.NTLM) throw new RestBadRequestException("Password cannot be empty");
      return source.Authenticate(method, username.Substring(username.IndexOf('\\') + 1), password);
    }

    public Uri Authorize(string username, Dictionary<string, string> parameters)
    {
      IdentitySource source = Instance(username);
      if (source == null) throw new RestBadRequestException("No such identity source");
      if (!source.Methods.Contains(AuthenticationMethod.Federated)) throw new RestBadRequestException("Auth method not allowed for specific source");
      var login = username.Substring(username.IndexOf('\\') + 1);
      // An empty login after the prefix is passed as null.
      return source.Authorize(!string.IsNullOrEmpty(login) ? login : null, parameters);
    }

    public Uri Logout(string username)
    {
      IdentitySource source = Instance(username);
      if (source == null) throw new RestBadRequestException("No such identity source");
      var login = username.Substring(username.IndexOf('\\') + 1);
      return source.Logout(login);
    }

    /// <summary>
    /// A hint naming no source falls back to the first enabled federated source in List order, so
    /// stored sources are tried before the local one.
    /// </summary>
    public virtual User VerifyAuthorizationCode(string hint, string code)
    {
      IdentitySource source = Instance(hint);
      if (source == null)
      {
        foreach (IdentitySource ids in List(CacheBehavior.Valid))
        {
          if (ids.Enabled && ids.Methods.Contains(AuthenticationMethod.Federated))
          {
            source = ids;
            break;
          }
        }
      }

      if (source == null) throw new RestBadRequestException();
      if (!source.Methods.Contains(AuthenticationMethod.Federated)) throw new RestBadRequestException();
      return source.VerifyAuthorizationCode(code);
    }

    /// <summary>
    /// Same fallback as VerifyAuthorizationCode, but for sources allowing TokenExchange.
    /// </summary>
    public virtual User VerifyAuthorizationAccessToken(string hint, string refreshToken)
    {
      IdentitySource source = Instance(hint);
      if (source == null)
      {
        foreach (IdentitySource ids in List(CacheBehavior.Valid))
        {
          if (ids.Enabled && ids.Methods.Contains(AuthenticationMethod.TokenExchange))
          {
            source = ids;
            break;
          }
        }
      }

      if (source == null) throw new RestBadRequestException();
      if (!source.Methods.Contains(AuthenticationMethod.TokenExchange)) throw new RestBadRequestException();
      return source.VerifyAuthorizationAccessToken(refreshToken);
    }
    #endregion

    #region Properties
    private Guid ParentID { get; }

    #region Parent
    /// <summary>
    /// The zone is looked up on each access with the elevated context.
    /// </summary>
    protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, ParentID, CacheBehavior.Default, CacheAccess.ReadWrite);
    #endregion
    #endregion

    #region Methods
    #region CreateEntity
    /// <summary>
    /// An unknown Type, or a class without a public constructor taking the record, falls back to
    /// the base IdentitySource.
    /// </summary>
    private static IdentitySource CreateEntity(DAL.IdentitySource dal)
    {
      Type ty;
      if (_classMap.TryGetValue(dal.Type, out ty))
      {
        ConstructorInfo con = ty.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, new[] { typeof(DAL.IdentitySource) }, null);
        try
        {
          if (con != null) return (IdentitySource)con.Invoke(new object[] { dal });
        }
        catch (TargetInvocationException e)
        {
          // Rethrows the constructor's own exception with its stack trace instead of the
          // reflection wrapper.
          if (e.InnerException != null) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
          else throw;
        }
      }

      return new IdentitySource(dal);
    }
    #endregion

    #region Add
    public override void Add(EnvironmentContext context, IdentitySource entity)
    {
      var parentID = entity.ZoneID;
      // New sources must arrive without a zone; this set assigns its own zone before committing.
      if (!parentID.Equals(Guid.Empty)) throw new ArgumentException("Parent has to be unset for nth level sets", "entity");
      entity.ZoneID = ParentID;
      entity.Commit(context);
    }
    #endregion

    #region Instance
    public IdentitySource Instance(string identity, CacheBehavior behavior = CacheBehavior.Default)
    {
      // "Local\alice" yields "Local", matched case-insensitively; an identity without a backslash
      // yields null.
      var offset = identity.IndexOf('\\');
      if (offset == -1) return null;
      string name = identity.Substring(0, offset);
      foreach (IdentitySource ids in List(behavior))
        if (string.Equals(ids.Name, name, StringComparison.OrdinalIgnoreCase))
          return ids;
      return null;
    }

    /// <summary>
    /// Looks up by id across zones, without checking that the source belongs to any particular
    /// zone.
    /// </summary>
    internal static IdentitySource Instance(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
    {
      IdentitySource src = _entity.Get(DAL.IdentitySources.Get(id, behavior, access));
      if (src == null) return null;
      if (!src.Authorized(context, Operation.Read)) throw new RestAccessDeniedException();
      return src;
    }
    #endregion

    #region Get
    /// <summary>
    /// Valid and Default read the cached record read-only; every other behavior asks for read-write
    /// access.
    /// </summary>
    private DAL.IdentitySource Get(CacheBehavior behavior) => _cacheIdentitySource.GetOrAdd(ParentID, behavior).Instance<DAL.IdentitySource>(behavior == CacheBehavior.Valid || behavior == CacheBehavior.Default ? CacheAccess.Read : CacheAccess.ReadWrite);
    /// <summary>
    /// Per-instance entity cache holding only this zone's local source.
    /// </summary>
    private readonly EntityCache<Guid, DAL.IdentitySource, IdentitySource> _parent = new EntityCache<Guid, DAL.IdentitySource, IdentitySource>(86400, 1, CreateEntity);

    /// <summary>
    /// Reads the zone's four identity settings fresh and builds the local record when none exists.
    /// It clones and stamps a new ObjectVersion only when a value differs, otherwise returning the
    /// old record unchanged.
    /// </summary>
    private static DAL.IdentitySource Fetch(Guid key, DAL.IdentitySource old)
    {
      using (new CacheScope(CacheBehavior.Valid, CacheAccess.ReadWrite, QueryOptions.None))
      {
        Zone zone = Zones.GetById(EnvironmentContext.System, key, CacheBehavior.Default, CacheAccess.ReadWrite);

        bool hidden = false;
        string filters = null;
        string stLockout = null;
        string stPassPolicy = null;

        foreach (Setting setting in zone.Settings.List(EnvironmentContext.System, new[] {DefaultConfig.Identity_Visible, DefaultConfig.Identity_Contact, DefaultConfig.Identity_AccountLockoutPolicy, DefaultConfig.Identity_PasswordPolicy}, CacheBehavior.Fresh))
        {
          switch (setting.ID)
          {
            case DefaultConfig.Identity_Visible:
              // The setting is Visible, the record stores Hidden, so the value is inverted; a
              // non-bool value makes the cast throw.
              hidden = !(bool)setting.Value;
              break;
            case DefaultConfig.Identity_Contact:
              // Settings are serialized so they can be compared with the stored strings as plain
              // text.
              filters = JsonSerializer.ToString(setting.Value as ContactConfig, System.Contract);
              break;
            case DefaultConfig.Identity_AccountLockoutPolicy:
              stLockout = JsonSerializer.ToString(setting.Value as AccountLockoutPolicy, System.Contract);
              break;
            case DefaultConfig.Identity_PasswordPolicy:
              stPassPolicy = JsonSerializer.ToString(setting.Value as PasswordPolicy, System.Contract);
              break;
          }
        }

        if (old == null)
        {
          return new DAL.IdentitySource(Guid.Empty)
          {
            Parent = key,
            Name = "Local",
            Enabled = true,
            Hidden = hidden,
            Settings = null,
            Filters = filters,
            AccountLockoutPolicy = stLockout,
            PasswordPolicy = stPassPolicy,
            Type = "local",
            Description = null,
            ObjectVersion = (ulong)CacheTicker.Current
          };
        }
        if (old.Hidden != hidden ||
            !string.Equals(filters, old.Filters) ||
            !string.Equals(stLockout, old.AccountLockoutPolicy) ||
            !string.Equals(stPassPolicy, old.PasswordPolicy))
        {
          old = old.Clone<DAL.IdentitySource>(DataObjectState.Writable);
          old.Hidden = hidden;
          old.Filters = filters;
          old.AccountLockoutPolicy = stLockout;
          old.PasswordPolicy = stPassPolicy;
          old.ObjectVersion = (ulong)CacheTicker.Current;
        }
      }
      return old;
    }
    #endregion

    #region Find
    /// <summary>
    /// With a backslash, only sources whose name plus backslash starts the identity are tried,
    /// case-sensitively unlike Instance; without one, every enabled source is tried. The first
    /// non-null hit wins.
    /// </summary>
    public Identity Find(string identity, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
    {
      Identity instance = null;
      // preserve integrity from changes, to prevent crash
      foreach (IdentitySource source in List(behavior).ToList())
      {
        if (!source.Enabled) continue;
        if (identity.Contains("\\"))
        {
          if (!identity.StartsWith(source.Name + "\\")) continue;
        }

        instance = source.Identities.Get(identity, behavior, access);
        if (instance != null) break;
      }

      return instance;
    }

    public override IdentitySource Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
    {
      // The empty GUID always means the built-in local source of this zone.
      if (id.Equals(Guid.Empty))
      {
        var main = _parent.Get(Get(behavior));
        if (!main.Authorized(context, Operation.Read)) throw new RestAccessDeniedException();
        return main;
      }
      IdentitySource src = _entity.Get(DAL.IdentitySources.Get(id, behavior, access));
      if (src == null) return null;
      // A source stored under another zone is reported as absent rather than denied.
      if (!src.ZoneID.Equals(ParentID)) return null;
      if (!src.Authorized(context, Operation.Read)) throw new RestAccessDeniedException();
      return src;
    }

    public override IEnumerable<IdentitySource> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (IdentitySource result in Authorized(context, Operation.Read, _entity.List(DAL.IdentitySources.List(ParentID, behavior, access)))) yield return result;
      // The local source is yielded last, so name lookups prefer stored sources with the same
      // name.
      var main = _parent.Get(Get(behavior));
      if (main.Authorized(context, Operation.Read)) yield return main;
    }
    #endregion
    #endregion

    #region OAuth2
    /// <summary>
    /// Exposed as a REST function returning OAuth2 metadata built from the given URL.
    /// </summary>
    [RestOperation(Type = RestOperationKind.Function)]
    public OAuth2Metadata GetOAuth2Metadata(string url)
    {
      return OAuth2Metadata.CreateFromUrl(url);
    }
    #endregion
  }
}
