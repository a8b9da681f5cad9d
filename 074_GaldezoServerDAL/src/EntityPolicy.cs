/*
 * Data object linking a parent Guid to a policy Guid, identified by a string id.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
  public class EntityPolicy : DataObject<string>
  {
    public global::System.Guid Parent { get; set; }
    public global::System.Guid Policy { get; set; }
    /// <summary>
    /// A new object starts with a null id.
    /// </summary>
    public EntityPolicy() : base(DataObjectState.New, null) { }
    public EntityPolicy(string id) : base(DataObjectState.Writable, id) { }
  }
}
