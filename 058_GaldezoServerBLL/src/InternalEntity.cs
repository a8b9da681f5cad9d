/*
 * InternalEntity wraps a generic server data-layer entity with no parent, exposing its stored
 * numeric type as an EntityType.
 */
using System;
using Galdezo.DAL;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    internal class InternalEntity : Entity<Guid, Galdezo.Server.DAL.Entity>
    {
        internal EntityType Type {  get { return (EntityType)data.Type; } }

        public override IEntity Parent
        {
            get { return null; }
        }

        internal InternalEntity(Galdezo.Server.DAL.Entity data) :
            base(data)
        {
        }
    }
}
