/*
 * Turns an entity, or an entity ID, into a reference that carries the ID, the entity type and a
 * display name. The two lookup overloads fetch the entity with read access through Entities, by ID
 * alone or by type and ID, and then pass it to the entity overload. That overload chooses the type
 * and name from the kind of entity it receives.
 */
using System;
using System.Xml.Serialization;
using Galdezo.Server.DAL;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class NamedEntityRef : EntityRef
    {
        /// <summary>
        /// Gets the name of the entity (if any).
        /// </summary>
        [RestProperty]
        public string Name { get; }

        protected NamedEntityRef(Guid id, EntityType type, string name) : base(id, type)
            => this.Name = name;

        internal static NamedEntityRef Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default)
        {
            var entity = Entities.Get(context, id, behavior, CacheAccess.Read);

            // A missing entity still yields a reference: its type is Unknown and the ID text is
            // used as the name.
            return entity == null ? new NamedEntityRef(id, EntityType.Unknown, id.ToString()) : Get(entity);
        }

        internal static NamedEntityRef Get(EnvironmentContext context, EntityType type, Guid id, CacheBehavior behavior = CacheBehavior.Default)
        {
            var entity = Entities.GetEntity(context, type, id, behavior, CacheAccess.Read);

            return entity == null ? new NamedEntityRef(id, EntityType.Unknown, id.ToString()) : Get(entity);
        }

        internal static NamedEntityRef Get(Entity<Guid> entity)
        {
            switch(entity)
            {
                // Checked first, so a deployment package is reported as a Deployment, keeping the
                // package name.
                case Package package when package.Type.Equals(DAL.PackageType.Deployment):
                    return new NamedEntityRef(entity.ID, Entities.GetEntityType(typeof(Deployment)), package.Name);

                case INamedEntity named:
                    return new NamedEntityRef(entity.ID, Entities.GetEntityType(entity.GetType()), named.Name);

                case null:
                    break;

                default:
                    // Entities without a name still get a reference, with Name left null.
                    return new NamedEntityRef(entity.ID, Entities.GetEntityType(entity.GetType()), null);
            }

            // Reached only when the entity is null.
            return null;
        }
    }
}
