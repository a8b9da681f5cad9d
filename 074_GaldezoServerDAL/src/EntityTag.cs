/*
 * Data object linking a parent Guid to a tag Guid, constructed only in the New state.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
  public class EntityTag : DataObject
  {
    public global::System.Guid Parent { get; set; }
    public global::System.Guid Tag { get; set; }
    public EntityTag() : base(DataObjectState.New) { }
  }
}
