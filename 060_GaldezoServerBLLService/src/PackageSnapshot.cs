/*
 * Wraps a business-layer package snapshot as a REST entity. Scalar properties read straight
 * through to the wrapped object, while most collection properties build a fresh wrapper on each
 * access that shares the same BLL.PackageSnapshot, so ActionSets, Variables and Shortcuts query
 * that snapshot only when they are used. Instances come from PackageSnapshots, which hands out
 * archived snapshots alone.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL.Service
{
    public class PackageSnapshot : Entity<Guid>
    {
        private readonly BLL.PackageSnapshot data;

        public override Guid ID
        {
            get
            {
                return this.data.ID;
            }
        }

        [RestProperty]
        public string Name
        {
            get
            {
                return this.data.Name;
            }
        }

        [RestProperty]
        public PackageSnapshotType Type
        {
            get
            {
                return this.data.Type;
            }
        }

        [RestProperty]
        public string Description
        {
            get
            {
                return this.data.Description;
            }
        }

        [RestProperty]
        public DateTime CreatedAt
        {
            get
            {
                return this.data.CreatedAt;
            }
        }

        [RestProperty]
        public ActionSets ActionSets
        {
            get
            {
                return new Service.ActionSets(this.data);
            }
        }

        [RestProperty]
        public EntityFilters Filters
        {
            get
            {
                FilterCollectionEntity filters = this.data.Filters;

                // A snapshot without filters exposes null rather than an empty EntityFilters.
                if(filters == null)
                {
                    return null;
                }

                return new Service.EntityFilters(filters);
            }
        }

        [RestProperty]
        public Variables Variables
        {
            get
            {
                return new Service.Variables(this.data);
            }
        }
        [RestProperty]
        public PackageShortcuts Shortcuts
        {
            get
            {
                // Same pattern: a new PackageShortcuts bound to this snapshot, which lists its
                // shortcuts only when enumerated.
                return new Service.PackageShortcuts(this.data);
            }
        }

        [RestProperty]
        public Attributes Attributes
        {
            get
            {
                // Unlike the sibling wrappers, Attributes receives the snapshot's attribute data
                // rather than the snapshot itself.
                return new Service.Attributes(this.data.Attributes);
            }
        }
        [RestProperty]
        public IEnumerable<EntityRef> Dependencies
        {
            get
            {
                // Evaluated lazily, so GetDependencies runs again on every enumeration; package
                // and package snapshot references are dropped, leaving only dependencies on other
                // entity kinds.
                foreach( EntityDependency dependency in this.data.GetDependencies(false)) {
                    if(dependency.Entity.Type == EntityType.Package || dependency.Entity.Type == EntityType.PackageSnapshot)
                    {
                        continue;
                    }

                    yield return dependency.Entity;
                }
            }
        }

        internal PackageSnapshot(BLL.PackageSnapshot data)
        {
            this.data = data;
        }
    }
}
