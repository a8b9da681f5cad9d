/*
 * Wraps a business-layer package as a read-only REST entity whose properties forward to the
 * wrapped package. Icon, Entitlements, Snapshots, Attributes and Media each hand back a new
 * service-layer wrapper on every read. The Production snapshot is resolved once, when the package
 * is constructed. Listing and filtering of entitlements and media happen later, inside those
 * wrappers, when they are enumerated.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Server.BLL.Service
{
    public class Package : Entity<Guid>
    {
        /// <summary>
        /// The wrapped business-layer package that every property reads from; it is set once in the
        /// constructor.
        /// </summary>
        private readonly BLL.Package entity;
        /// <summary>
        /// The wrapped Production snapshot, or null when the package has none; it is exposed
        /// through Version.
        /// </summary>
        private readonly PackageSnapshot snapshot;

        public override Guid ID { get { return entity.ID; } }

        [RestProperty]
        public Content Icon
        {
            get
            {
                // Reads the icon once into a local so that the null check and the wrap act on the
                // same value.
                var icon = this.entity.Icon;

                // A package without an icon reports null instead of a Content wrapper around null.
                return icon == null ? null : new Content(icon);
            }
        }

        [RestProperty(Searchable=true)]
        public string Name { get { return entity.Name; } }

        [RestProperty(Searchable=true)]
        public string Type { get { return entity.Type; } }

        [RestProperty()]
        public bool Enabled { get { return entity.Enabled; } }

        [RestProperty(Searchable=true)]
        public string DisplayName { get { return entity.DisplayName; } }

        [RestProperty(Searchable = true)]
        public string Excerpt { get { return entity.Excerpt; } }

        [RestProperty(Searchable = true)]
        public string Description { get { return entity.Description; } }

        [RestProperty()]
        public string Notes { get { return entity.Notes; } }

        [RestProperty()]
        public string Website { get { return entity.Website; } }

        [RestProperty()]
        public bool Offline { get { return entity.Offline; } }

        [RestProperty()]
        public bool Web { get { return entity.Web; } }

        [RestProperty()]
        public int Priority { get { return entity.Priority; } }

        [RestProperty()]
        public bool AutoLaunchable { get { return entity.AutoLaunchable; } }

        [RestProperty()]
        public bool Featured { get { return entity.Featured; } }

        /// <summary>
        /// A fresh wrapper per read; it shows only entitlements in the Production stage.
        /// </summary>
        [RestProperty()]
        public PackageEntitlements Entitlements { get { return new PackageEntitlements(this.entity); } }

        /// <summary>
        /// Reports the snapshot chosen at construction, so Snapshots can later list entries that
        /// Version does not reflect.
        /// </summary>
        [RestProperty()]
        public PackageSnapshot Version { get { return snapshot; } }

        /// <summary>
        /// Each read builds a new collection over the same package, so enumeration happens only
        /// when the caller lists it.
        /// </summary>
        [RestProperty()]
        public PackageSnapshots Snapshots { get { return new PackageSnapshots(this.entity); } }
        
        /// <summary>
        /// Wraps the package's attributes anew on each read rather than keeping one instance.
        /// </summary>
        [RestProperty]
        public Attributes Attributes { get { return new Attributes(entity.Attributes); } }

        /// <summary>
        /// Media lookups and listings go through the collection, which reads them from this package
        /// under the elevated context.
        /// </summary>
        [RestProperty]
        public PackageMediaCollection Media { get { return new PackageMediaCollection(entity); } }

        /// <summary>
        /// The Production snapshot is picked once at construction, while the other collections are
        /// rebuilt on each property read.
        /// </summary>
        internal Package(BLL.Package entity)
        {
            this.entity = entity;

            // If several Production snapshots exist, the last one listed wins; with none, Version stays
            // null.
            foreach (global::Galdezo.Server.BLL.PackageSnapshot snapshot in entity.Snapshots.List(0, 0))
            {
                // Snapshots of any other type are passed over and never replace an earlier
                // Production match.
                if (snapshot.Type == PackageSnapshotType.Production)
                {
                    this.snapshot = new PackageSnapshot(snapshot);
                }
            }
        }
    }
}
