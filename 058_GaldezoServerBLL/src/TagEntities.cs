using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Cache;
using Galdezo.Json.Rpc;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
  public class TagEntities : EntityCollection<Guid, Entity<Guid>>
  {
    /// <summary>
    /// Internal tag reference
    /// </summary>
    Guid _tagId;
    /// <summary>
    /// For security groups when set to true no administrative or API methods are allowed to add and remove entries from collections
    /// </summary>
    readonly bool _Managed;

#region Configuration

    /// <summary>
    /// Collection authorization
    /// </summary>
    protected internal override AuthorizationType Authorization
    {
      get { return AuthorizationType.Parent; }
    }

    /// <summary>
    /// Pass through instance
    /// </summary>
    internal static TagEntities Instance(Guid _tagId, bool managed = false)
    {
      return Galdezo.Common.Singleton<Guid, TagEntities>.Instance(_tagId, (c) => new TagEntities(c, managed));
    }

    /// <summary>
    /// Parent Entity
    /// </summary>
    public override IEntity Parent
    {
      get { return Entities.Get<Tag>(EnvironmentContext.Current?.Elevated, _tagId, CacheBehavior.Default, CacheAccess.Read); }
    }
#endregion

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="_tagId"></param>
    private TagEntities(Guid _tagId, bool managed = false)
    {
      this._tagId = _tagId;
      _Managed    = managed;
    }

    /// <summary>
    /// Manage Entry add request
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entity"></param>
    public void ManagedAdd(EnvironmentContext context, Entity<Guid> entity)
    {
      if (Authorized(context, nameof(ManagedAdd)) is false)
        throw new RestAccessDeniedException();

      try
      {
        Galdezo.Server.DAL.EntityTags.Add(new DAL.EntityTag() { Parent = entity.ID, Tag = _tagId });
      }
      catch (DalException e)
      {
        if (e is DalDuplicateException)
          throw new RestDuplicateResourceException(I._("Item already exists in collection."));
        throw;
      }
    }

    /// <summary>
    /// Add an entity
    /// </summary>  
    public override void Add(EnvironmentContext context, Entity<Guid> entity)
    {
      var zone = context.Zone;
      if (zone is not null)
      {
        if (zone.ID.Equals(entity.Find<Zone>().ID) is false)
          throw new RestAccessDeniedException();
      }

      if (_Managed is true)
        throw new RestException(HttpStatusCode.BadRequest, JsonRpcError.ERR_INVALID_REQUEST, I._("This tag is not managed manually."));

      // Manage the add request
      ManagedAdd(context, entity);
    }

#region Security management methods

    /// <summary>
    /// Retrieve a access entity in the context of a parent
    /// </summary>
    /// <param name="context"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public override Entity<Guid> Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
    {
      // Check if the tag parent exist inside this zone, else its out of scope
      if (Parent.Find<Zone>() is null)
        return null;

      // Walk every tag reference in the access entity
      foreach (var accessId in Galdezo.Server.DAL.EntityTags.Resolve(_tagId, behavior))
      {
        if (accessId.Equals(id))
        {
          // Resolve the reference
          var entity = Entities.Get(context, accessId, behavior, access);
          if (entity is not null)
          {
            var zone = context.Zone;
            if (zone is null ||          // Allow a query directly if zone is not considered
                zone.ID.Equals(entity.Find<Zone>().ID))   // Check if the device object is available in the zone
              return entity;
          }

          // Tag not found
          return null;
        }
      }

      // Tag not found
      return null;
    }
#endregion

    /// <summary>
    /// List entries in a tag
    /// </summary>
    /// <param name="context"></param>
    /// <param name="behavior"></param>
    /// <param name="access"></param>
    /// <returns></returns>
    public override IEnumerable<Entity<Guid>> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
      foreach (var accessId in Galdezo.Server.DAL.EntityTags.Resolve(_tagId, behavior))
      {
        // Resolve the reference
        Entity<Guid> entity = null;
        try
        {
          entity = Entities.Get(accessId, behavior, access);
        }
        catch
        {
          // Catch and continue, if the object is gone it can't be resolved
        }

        if (entity is null)
          continue;

        if (context.Zone is not null)
        {
          if (context.Zone.ID.Equals(entity.Find<Zone>().ID) is false)
            continue;
        }

        yield return entity;
      }
    }

    /// <summary>
    /// Manage
    /// </summary>  
    public void ManagedRemove(EnvironmentContext context, Entity<Guid> entity)
    {
      if (Authorized(context, nameof(ManagedRemove)) is false)
        throw new RestAccessDeniedException();

      try
      {
        Galdezo.Server.DAL.EntityTags.Remove(new DAL.EntityTag() { Parent = entity.ID, Tag = _tagId });
      }
      catch
      { }
    }

    /// <summary>
    /// Remove a entity from the current collection
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entity"></param>
    public override void Remove(EnvironmentContext context, Entity<Guid> entity)
    {
      if (_Managed is true)
        throw new RestException(HttpStatusCode.BadRequest, JsonRpcError.ERR_INVALID_REQUEST, I._("Collection is managed, unable to remove entries."));

      ManagedRemove(context, entity);
    }
  }
}
