using System;
using Galdezo.Rest;

namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.PackageShortcut")]
    public class PackageShortcut : Entity<String> {
        [RestProperty]
        public Content Icon { get; protected set; }

        [RestProperty]
        public String Collection { get; protected set; }

        [RestProperty]
        public String Name { get; protected set; }

        [RestProperty]
        public Boolean Enabled { get; protected set; }

        [RestProperty]
        public String Description { get; protected set; }

        internal PackageShortcut() {
        }
    }
}
