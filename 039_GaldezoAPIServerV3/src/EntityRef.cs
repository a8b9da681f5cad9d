/*
 * Reference to another entity by ID, type, name and icon. All setters are non-public and the
 * constructor is internal, so outside code only reads these.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Complex, Name = "Galdezo.Server.BLL.EntityRef")]
    public class EntityRef {
        [RestProperty] public Guid       ID   { get; protected set; }
        [RestProperty] public EntityType Type { get; protected set; }
        [RestProperty] public string     Name { get; protected set; }
        [RestProperty] public Content    Icon { get; internal set; }

        internal EntityRef() {
        }
    }
}
