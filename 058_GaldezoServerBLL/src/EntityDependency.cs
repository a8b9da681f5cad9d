/*
 * Describes where an entity sits in the hierarchy. The private Create walks up from the entity's
 * parent and stops at a Zone or System. It reports the top-most ancestor below that stop as
 * Entity, and the path back down to the starting entity as Tree.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class EntityDependency
    {

        #region Attributes

        /// <summary>
        /// Example: E's parent is P1, P1's parent is P2, and P2's parent is a Zone. The stack fills
        /// as E, P1, P2; P2 is popped as Entity and Tree is [P1, E]. If a parent in the chain is
        /// not Guid-keyed, the result is null. If the first parent is null or already stops the
        /// walk, Entity is E and Tree is empty.
        /// </summary>
        private static EntityDependency Create(Entity<global::System.Guid> parent, EntityRef entity)
        {
            var trace = new Stack<EntityRef>(1);
            trace.Push(entity);
            while (parent != null)
            {
                if (parent is Zone)
                    break;

                if (parent is System)
                    break;

                trace.Push(EntityRef.Get(parent));
                var next = parent.Parent as Entity<global::System.Guid>;
                if (next == null)
                    return null;
                parent = next;
            }
            
            return new EntityDependency(trace.Pop())
            {
                Tree = new List<EntityRef>(trace)
            };
        }

        #endregion

        #region Properties

        [RestProperty]
        public EntityRef Entity { get; }

        [RestProperty]
        public List<EntityRef> Tree { get; internal set; }

        #endregion

        #region Constructor

        public EntityDependency(EntityRef entity)
        {
            Entity = entity;
        }

        #endregion

        #region Methods

        public static EntityDependency Create(Entity<string> entity)
        {
            // A string-keyed entity gets a Variable reference with an empty Guid, and its string
            // ID becomes the reference's Name.
            return Create(entity.Parent as Entity<global::System.Guid>, new EntityRef(global::System.Guid.Empty, EntityType.Variable) { Name = entity.ID });
        }

        public static EntityDependency Create(Entity<global::System.Guid> entity)
        {
            return Create(entity.Parent as Entity<global::System.Guid>, EntityRef.Get(entity));
        }

        #endregion

    }
}
