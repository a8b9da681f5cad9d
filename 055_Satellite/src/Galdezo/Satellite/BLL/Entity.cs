/*
 * Defines the REST-facing base for all entities. The generic layer exposes a typed ID and its
 * string form. The base class decides access by combining the entity's own IsAuthorized check
 * with, in Parent mode, a recursive check up the Parent chain. REST Set and Patch calls pass
 * through Authorized before changing and committing the entity. Parameterless Delete and Commit
 * use EnvironmentContext.Current.
 */
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL {
  [RestResource(Name = "Galdezo.Satellite.BLL.Entity")]
  public abstract class Entity<TID> : Entity, IRestEntity {
    [RestProperty]
    public abstract TID ID { get; }

    string IRestEntity.ID {
      get {
        // The REST layer sees IDs as strings, built with ToString on the typed ID.
        return ID.ToString();
      }
    }
  }

  [RestResource(Name = "Galdezo.Satellite.BLL.Entity")]
  public abstract partial class Entity : IRestEntity {
    private const string ParentExemptAction = "UNREADABLE_ACTION_1";
    private const string ParentCheckAction = "UNREADABLE_ACTION_2";
    private const string SetAction = "UNREADABLE_ACTION_3";
    private const string PatchAction = "UNREADABLE_ACTION_4";

    private static readonly IRestAnnotation[] annotations = new IRestAnnotation[0];

    public abstract Entity Parent { get; }

    string IRestEntity.ID {
      get {
        // The untyped base has no ID of its own; Entity<TID> replaces this implementation.
        return null;
      }
    }

    #region AccessControl

    /// <summary>
    /// Parent is the default, so an entity is allowed only if its parent chain also allows it.
    /// </summary>
    protected virtual AuthorizationType Authorization {
      get {
        return AuthorizationType.Parent;
      }
    }

    protected virtual bool IsAuthorized(EnvironmentContext environment, string action) {
      return true;
    }

    protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request) {
      return annotations;
    }

    IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request) {
      return GetAnnotations(request);
    }

    /// <summary>
    /// Grants access only if IsAuthorized passes. In Parent mode it also needs a non-null Parent
    /// that is authorized for the parent-check action, which recurses up the chain. The exempt
    /// action skips the parent step. With the defaults, an entity whose Parent is null is denied
    /// every action except the exempt one.
    /// </summary>
    public bool Authorized(EnvironmentContext context, string action) {
      AuthorizationType type = Authorization;
      bool ret = false;

      if (IsAuthorized(context, action)) {
        ret = true;
      }

      if (ret && (type & AuthorizationType.Parent) != 0 && !action.Equals(ParentExemptAction)) {
        Entity parent = Parent;
        if (parent == null || !parent.Authorized(context, ParentCheckAction)) {
          ret = false;
        }
      }

      return ret;
    }

    #endregion
    #region Rest

    void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity input) {
      // The as cast leaves env null when the session is not an EnvironmentContext, and that null
      // is passed on to the checks.
      EnvironmentContext env = request.Session as EnvironmentContext;

      if (!Authorized(env, SetAction)) {
        throw new RestAccessDeniedException();
      }

      Set(env, segment, input);
      // This entity is committed before the input, and the input is committed only when it is
      // itself an Entity.
      Commit(env);

      if (input is Entity) {
        (input as Entity).Commit(env);
      }
    }

    IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input) {
      EnvironmentContext env = request.Session as EnvironmentContext;

      if (!Authorized(env, PatchAction)) {
        throw new RestAccessDeniedException();
      }

      // Input values are applied to this instance before the commit, so a failing commit leaves
      // the in-memory object already changed.
      input.Update(this);
      Commit(env);

      return this;
    }

    void IRestEntity.Delete(RestRequestContext request) {
      // Passes straight to Delete(EnvironmentContext); no Authorized call is made in this method.
      Delete(request.Session as EnvironmentContext);
    }

    #endregion
    #region Methods

    public void Delete() {
      Delete(EnvironmentContext.Current);
    }

    public void Commit() {
      Commit(EnvironmentContext.Current);
    }

    #endregion
  }
}
