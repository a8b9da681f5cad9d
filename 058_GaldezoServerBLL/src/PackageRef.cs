/*
 * A REST reference to a package that carries its name, icon id and type. Get returns a full
 * reference when the package can be read, and otherwise a placeholder of unknown type whose name
 * is the id text.
 */
using System;
using Galdezo.Cache;
using Galdezo.Rest;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class PackageRef : EntityRef
    {
        [RestProperty]
        public Guid? Icon { get; }

        [RestProperty]
        public string PackageType { get; }

        internal PackageRef(Package package) : base(package.ID, EntityType.Package)
        {
            // The display name is preferred, and the plain name is used only when there is no
            // display name.
            Name = package.DisplayName ?? package.Name;
            Icon = package.Icon?.ID;
            PackageType = package.Type;
        }

        internal PackageRef(Guid id) : base(id, EntityType.Unknown)
        {
            Name = id.ToString();
        }

        public static new EntityRef Get(EnvironmentContext context, Guid id, CacheBehavior behavior)
        {
            // The read goes through Entities with the caller's context, so an unreadable or
            // missing package gives the id-only placeholder.
            if (Entities.Get<Package>(context, id, behavior, CacheAccess.Read) is Package package) return new PackageRef(package);

            return new PackageRef(id);
        }
    }
}
