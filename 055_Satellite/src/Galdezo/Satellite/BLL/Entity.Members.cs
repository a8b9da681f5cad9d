using System;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL {
  public abstract partial class Entity<TID, TDataObject> {
    /// <summary>
    /// Writes the entity to the database; a new one is added, else it is modified.
    /// </summary>
    public virtual void Commit(EnvironmentContext context, DataObjectState state) {
      throw new NotSupportedException();
    }
  }

  public abstract partial class Entity {
    public abstract void Commit(EnvironmentContext context);

    public virtual void Delete(EnvironmentContext context) {
      throw new NotSupportedException();
    }

    protected internal virtual void Set(EnvironmentContext context, string segment, IRestEntity input) {
      throw new NotSupportedException();
    }
  }
}
