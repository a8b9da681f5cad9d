using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// The satellite's local users.
  /// </summary>
  [RestResource]
  public class Users : EntitySet<Guid, User>
  {
    private readonly EntityCache<Guid, DAL.User, User> cache = new EntityCache<Guid, DAL.User, User>(86400, 8);

    public override Entity Parent => null;

    /// <summary>
    /// The stored form of a password (SHA-256 of its UTF-8 bytes), as DAL.Users.Authenticate compares it.
    /// </summary>
    internal static byte[] HashPassword(string password)
    {
      using (var sha = SHA256.Create())
        return sha.ComputeHash(Encoding.UTF8.GetBytes(password));
    }

    public override void Add(EnvironmentContext context, User entity)
    {
      if (entity.ObjectState != DataObjectState.New)
        throw new ArgumentException("Invalid state", nameof(entity));
      entity.Commit(context, DataObjectState.New);
    }

    public override User Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      var user = cache.GetOrAdd(DAL.Users.Get(id, behavior, access));
      if (user != null && !user.Authorized(context, "DAL.USER.GET"))
        throw new RestAccessDeniedException();
      return user;
    }

    public override IEnumerable<User> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var user in cache.GetOrAddRange(DAL.Users.List(behavior, access)))
        if (user.Authorized(context, "DAL.USER.LIST"))
          yield return user;
    }
  }
}
