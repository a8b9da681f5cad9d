/*
 * Wraps an API entity attribute keyed by a string ID. Its link becomes a wrapper entity once at
 * construction, and its settings become a Hashtable on each read. The static GetAttributes maps a
 * wrapper entity back to the attribute collection of the API object it wraps.
 */
using System;
using System.Collections;

namespace Galdezo.Server.PowerShell.Types
{
    public class Attribute : Entity<string>
    {
        private readonly API.Server.V3.EntityAttribute attribute;
        private readonly Entity<Guid> link;

        #region Properties

        public API.Server.V3.EntityType Type => attribute.Type;
        public Entity<Guid> Link => link;
        public Hashtable Settings => Entity.ToHashtable(attribute.Settings);

        #endregion Properties

        #region Constructors

        internal Attribute(API.Server.V3.EntityAttribute value) : base(value.ID)
        {
            this.attribute = value;

            // The as cast leaves link null whenever NewEntity returns something other than an
            // Entity<Guid>.
            this.link = Entity.NewEntity(value.Link) as Entity<Guid>;
        }

        #endregion Constructors

        #region Methods

        internal API.Server.V3.EntityAttribute GetData() => attribute;

        internal static API.Server.V3.EntityAttributes GetAttributes(Entity item)
        {
            // Cases are tested in order. A null item or any type not listed matches no pattern, so
            // it falls to default and yields null.
            switch (item)
            {
                case Package: return ((Package)item).GetData().Attributes;
                case PackageSnapshot: return ((PackageSnapshot)item).GetData().Attributes;
                case ActionSet: return((ActionSet)item).GetData().Attributes;
                case Action: return((Action)item).GetData().Attributes;
                // Filter exposes its API object through GetFilter, not GetData.
                case Filter: return((Filter)item).GetFilter().Attributes;
                default: return null;
            }
        }

        #endregion Methods
    }
}
