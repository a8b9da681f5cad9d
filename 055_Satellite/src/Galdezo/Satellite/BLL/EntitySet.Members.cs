using System;
using System.IO;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL {
  public abstract partial class EntitySet<TID, TEntity> {
    public virtual void Add(EnvironmentContext context, TEntity entity) {
      throw new NotSupportedException();
    }

    IRestEntity IRestEntitySet.Create(RestRequestContext request, Stream stream) {
      throw new NotSupportedException();
    }
  }
}
