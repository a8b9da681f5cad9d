/*
 * Builds lightweight references to Guid-identified entities that carry the ID, a resolved entity
 * type and, optionally, a name and icon. The static Get overloads look the entity up through
 * Entities and wrap it with the private constructor, which uses the EntityRefType flags to decide
 * which optional fields to fill. When a lookup yields no Entity<Guid>, a reference with
 * EntityType.Unknown and no name or icon is returned instead.
 */
using System;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL {
    [RestResource]
    public class EntityRef {

        /// <summary>
        /// Identifier of the referenced entity
        /// </summary>
        [RestProperty]
        public Guid ID { get; }

        /// <summary>
        /// Native type of the referenced entity (or undefined)
        /// </summary>
        [RestProperty]
        public EntityType Type { get; }

        /// <summary>
        /// Name of the referenced entity
        /// </summary>
        [RestProperty(Searchable = true)]
        public string Name { get; internal set; }

        /// <summary>
        /// Icon of the entity
        /// </summary>
        [RestProperty]
        public Content Icon { get; internal set; }

        private EntityRef(Entity<Guid> entity, EntityRefType refType = EntityRefType.Minimal) {
            ID = entity.ID;

            // Packages are typed by their Type string: "deployment" maps to Deployment, either
            // personal profile kind (json or xml) maps to PersonalPackage, and any other package
            // keeps its runtime class's type.
            if(entity is Package package) {
                if(package.Type.Equals("deployment")) {
                    Type = Entities.Get(typeof(Deployment));
                } else if(package.Type.Equals("personal.profile.json") || package.Type.Equals("personal.profile.xml")) {
                    Type = Entities.Get(typeof(PersonalPackage));
                } else {
                    Type = Entities.Get(entity.GetType());
                }
            } else {
                Type = Entities.Get(entity.GetType());
            }

            if((refType & EntityRefType.Name) == EntityRefType.Name) {
                // Entities without IEntityName fall back to the ID's string form, so a ref
                // requested with names still shows something.
                Name = entity is IEntityName ? (entity as IEntityName).Name : ID.ToString();
            }

            // Icon stays null when the Icon flag is absent or the entity does not implement
            // IEntityIcon.
            if((refType & EntityRefType.Icon) == EntityRefType.Icon && entity is IEntityIcon icon) {
                Icon = icon.Icon;
            }
        }

        /// <summary>
        /// Used for refs whose entity was not loaded; Name and Icon stay null.
        /// </summary>
        internal EntityRef(Guid id, EntityType type) {
            ID = id;
            Type = type;
        }

        /// <summary>
        /// Returns an entityRef by guid
        /// </summary>
        public static EntityRef Get(EnvironmentContext context, Guid id, EntityRefType refType = EntityRefType.Minimal, CacheBehavior behavior = CacheBehavior.Default) {
            if(Entities.Get(context, id, behavior) is Entity<Guid> entity) {
                return Get(entity, refType);
            }

            // A failed lookup still yields a ref, unlike the entity overload, which returns null
            // for a null entity.
            return new EntityRef(id, EntityType.Unknown);
        }

        /// <summary>
        /// Returns
        /// </summary>
        public static EntityRef Get(Entity<Guid> entity, EntityRefType refType = EntityRefType.Minimal) {
            if(entity == null) {
                return null;
            }

            return new EntityRef(entity, refType);
        }

        /// <summary>
        /// Returns an entityRef by guid
        /// </summary>
        public static EntityRef Get(EnvironmentContext context, EntityType type, Guid id, EntityRefType refType = EntityRefType.Minimal, CacheBehavior behavior = CacheBehavior.Default) {
            if(Entities.Get(context, type, id, behavior) is Entity<Guid> entity) {
                return Get(entity, refType);
            }

            return new EntityRef(id, EntityType.Unknown);
        }
    }
}
