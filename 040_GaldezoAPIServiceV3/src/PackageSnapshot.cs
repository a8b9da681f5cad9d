using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Service.V3
{
    [RestResource(Type = RestResourceType.Entity,Name = "Galdezo.Server.BLL.Service.PackageSnapshot")]
    public class PackageSnapshot : Entity<Guid>
    {
        /// <summary>
        /// The name of the package snapshot.
        /// </summary>
        [RestProperty]
        public String Name { get; protected set; }
        
        /// <summary>
        /// Defines the type that describes who has created this snapshot whether manually or automatically.
        /// </summary>
        [RestProperty]
        public PackageSnapshotType Type { get; protected set; }
        
        /// <summary>
        /// Description of the package snapshot.
        /// </summary>
        [RestProperty]
        public String Description { get; protected set; }
        
        /// <summary>
        /// The date where the snapshot has been taken.
        /// </summary>
        [RestProperty]
        public DateTime CreatedAt { get; protected set; }
        
        /// <summary>
        /// The assignment of assigned entity groups. (Null if no entity group is assigned)
        /// </summary>
        [RestProperty]
        public EntityFilter Filters { get; protected set; }
        
        /// <summary>
        /// The ActionSets contained in the package at the time of snapshot.
        /// </summary>
        [RestProperty]
        public IEnumerable<ActionSet> ActionSets { get; protected set; }
        
        /// <summary>
        /// The Variables contained in the package at the time of snapshot.
        /// </summary>
        [RestProperty]
        public IEnumerable<Variable> Variables { get; protected set; }
        
        /// <summary>
        /// The Shortcuts contained in the package at the time of snapshot.
        /// </summary>
        [RestProperty]
        public IEnumerable<PackageShortcut> Shortcuts { get; protected set; }
        
        /// <summary>
        /// The Attributes that were assigned to the package at the time of snapshot.
        /// </summary>
        [RestProperty]
        public IEnumerable<Attribute> Attributes { get; protected set; }
        
        /// <summary>
        /// The Dependencies that were assigned to the package at the time of snapshot.
        /// </summary>
        [RestProperty]
        public IEnumerable<EntityRef> Dependencies { get; protected set; }

        internal PackageSnapshot() { }
    }
}
