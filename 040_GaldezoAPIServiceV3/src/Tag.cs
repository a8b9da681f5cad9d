using System;
using Galdezo.Rest;

namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Tag")]
    public class Tag : Entity<Guid> {
        [RestProperty]
        public String Name { get; protected set; }

        [RestProperty]
        public Content Icon { get; protected set; }

        [RestProperty]
        public String Color { get; protected set; }

        [RestProperty]
        public String Description { get; protected set; }

        internal Tag() {
        }
    }
}
