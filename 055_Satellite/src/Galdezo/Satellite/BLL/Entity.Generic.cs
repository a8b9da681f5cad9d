/*
 * Serves as the base for entities backed by a single data object: ID, state and version are read
 * straight from that object. The cache uses CompareTo to decide whether a cached entity still
 * matches new data. The parameterless Commit forwards the data object's current state to the
 * two-argument overload and refuses New objects.
 */
using Galdezo.DAL;
using Galdezo.Rest;
using System;

namespace Galdezo.Satellite.BLL {
  [RestResource(Name = "Galdezo.Satellite.BLL.Entity")]
  public abstract partial class Entity<TID, TDataObject> : Entity<TID> where TDataObject : DataObject<TID> {
    protected readonly TDataObject data;

    public override TID ID {
      get {
        return data.ID;
      }
    }

    public DataObjectState ObjectState {
      get {
        return data.ObjectState;
      }
    }

    public UInt64 ObjectVersion {
      get {
        return data.ObjectVersion;
      }
    }

    protected Entity(TDataObject data) {
      this.data = data;
    }

    /// <summary>
    /// The cache treats zero as a match, a negative result as stale, and a positive result as newer
    /// than the incoming data.
    /// </summary>
    protected internal virtual int CompareTo(TDataObject data) {
      return this.data.CompareTo(data);
    }

    public sealed override void Commit(EnvironmentContext context) {
      // A New object has no state that can be passed on implicitly, so the caller must supply one
      // through the overload.
      if (data.ObjectState == DataObjectState.New) {
        throw new InvalidOperationException("Cannot commit new entity without arguments; Use 'void Commit (EnvironmentContext context, DataObjectState state)' instead.");
      }

      Commit(context, data.ObjectState);
    }
  }
}
