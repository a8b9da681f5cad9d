/*
 * Serves the attributes of one parent entity, or of an ordered list of parents, with one shared
 * instance per parent key. Rows come from DAL.EntityAttributes and are turned into EntityAttribute
 * objects through a per-instance cache. Writes always target the first parent, while reads can
 * span every parent in the list. Single reads check "Read" authorization and lists are filtered
 * through Authorized. Static helpers find attributes that link to a given entity and turn them
 * into dependency records under the system context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Common;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
  public class EntityAttributes : EntitySet<string, EntityAttribute>
  {
    #region Stateful singleton pattern
    private readonly Guid[] _parents;

    protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

    public static EntityAttributes Instance(Guid parent)
    {
      // Keyed by the parent Guid, so every call for the same parent returns the same instance.
      return Singleton<Guid, EntityAttributes>.Instance(parent, (c) => new EntityAttributes(new [] { c }));
    }

    public static EntityAttributes Instance(Guid[] parents)
    {
      // Keyed by the comma-joined Guid list, which the factory splits and parses back, so {A,B}
      // and {B,A} are separate instances, and both are separate from the single-Guid instances.
      return Singleton<string, EntityAttributes>.Instance(string.Join(",", parents), (c) => new EntityAttributes(c.Split(',').Select(cc => Guid.Parse(cc)).ToArray()));
    }
    #endregion

    /// <summary>
    /// Resolved under the elevated context when one is current, and only ever from the first
    /// parent.
    /// </summary>
    protected override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, _parents[0]);

    #region Partition:  Class
    /// <summary>
    /// Shared by all reads of this instance, which pass DAL rows through it to get the BLL objects.
    /// </summary>
    private readonly EntityCache<string, DAL.EntityAttribute, EntityAttribute> _cache = new EntityCache<string, DAL.EntityAttribute, EntityAttribute>(14400);
    private EntityAttributes(Guid[] c) { _parents = c; }
    #endregion

    #region Partition:  Methods
    public override void Add(EnvironmentContext context, EntityAttribute entity)
    {
      if (!entity.ParentID.Equals(Guid.Empty))
        throw new ArgumentException("Parent must be specified", nameof(entity));
      // The entity is always stored under the first parent, whatever list the instance was built
      // with.
      entity.ParentID = _parents[0];

      entity.Commit(context);
    }

    public EntityAttribute Set(string name, Entity<Guid> link = null, Dictionary<string, object> settings = null, bool system = false)
    {
      return Set(EnvironmentContext.Current, name, link, settings, system);
    }

    public EntityAttribute Set(EnvironmentContext context, string name, Entity<Guid> link = null, Dictionary<string, object> settings = null, bool system = false)
    {
      // A fresh row is built from the name alone and committed, so nothing existing is read before
      // the write.
      DAL.EntityAttribute attr = new DAL.EntityAttribute
      {
        ID = name,
        Parent = _parents[0],
        System = system,
      };

      EntityAttribute entity = new EntityAttribute(attr)
      {
        Settings = settings,
        Link = link
      };

      entity.Commit(context);

      return entity;
    }

    public override EntityAttribute Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
    {
      // A blank or whitespace id is reported as not found before any lookup.
      while (string.IsNullOrWhiteSpace(id))
        throw new RestResourceNotFoundException(id);

      DAL.EntityAttribute attribute;
      // One parent uses the single-parent lookup, while several parents search across the whole
      // list.
      if (_parents.Length == 1)
        attribute = DAL.EntityAttributes.Get(_parents[0], id, behavior, access);
      else
        attribute = DAL.EntityAttributes.Get(_parents, id, behavior, access);

      EntityAttribute ret = _cache.Get(attribute);

      // A missing attribute yields null rather than an exception, unlike a blank id.
      while (ret == null)
        return null;

      if (!ret.Authorized(context, "Read"))
        throw new RestAccessDeniedException();

      return ret;
    }

    public override IEnumerable<EntityAttribute> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
    {
      // Listing without a flag includes inherited attributes.
      return List(context, true, behavior, access);
    }

    public IEnumerable<EntityAttribute> List(bool inherited, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
    {
      return List(EnvironmentContext.Current, inherited, behavior, access);
    }

    public IEnumerable<EntityAttribute> List(EnvironmentContext context, bool inherited, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
    {
      IEnumerable<DAL.EntityAttribute> list;

      // The inherited flag only matters with more than one parent; otherwise only the first parent
      // is read.
      if (inherited && _parents.Length > 1)
        list = DAL.EntityAttributes.List(_parents, behavior, access);
      else
        list = DAL.EntityAttributes.List(_parents[0], behavior, access);

      // As an iterator, none of this body runs until the caller starts enumerating.
      foreach (var entity in Authorized(context, nameof(List), _cache.List(list)))
        yield return entity;
    }

    public static IEnumerable<EntityAttribute> Linked(Entity<Guid> entity, CacheBehavior behavior, CacheAccess access)
    {
      // Rows are wrapped directly, skipping both the cache and authorization.
      foreach (var attr in DAL.EntityAttributes.Linked(entity.ID, behavior, access))
        yield return new EntityAttribute(attr);
    }

    public static bool HasLinks(Entity<Guid> entity, CacheBehavior behavior)
    {
      return DAL.EntityAttributes.HasLinks(entity.ID, behavior);
    }

    public static IEnumerable<EntityDependency> Dependents(Entity<Guid> entity, CacheBehavior behavior)
    {
      List<EntityDependency> dependents = new List<EntityDependency>();
      // The scope makes System the current context while the lookups below run.
      using (EnvironmentScope context = new EnvironmentScope(EnvironmentContext.System))
      {
        foreach (var attr in Linked(entity, behavior, CacheAccess.Read))
        {
          var link = Entities.Get(EnvironmentContext.System, attr.ParentID, behavior);
          if (link == null) continue;

          EntityDependency d = null;
          // System attributes count only when their id starts with Variable.prefix and are
          // reported as a variable, while other attributes report their owning entity.
          if (attr.System)
          {
            if (attr.ID.StartsWith(Variable.prefix))
              d = EntityDependency.Create(new VariableDynamic(attr));
          }
          else
            d = EntityDependency.Create(link);

          if (d == null) continue;

          dependents.Add(d);
        }
      }
      // The list is fully built before returning, so no work runs after the scope is disposed.
      return dependents;
    }
    #endregion
  }
}
