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
        public Hashtable Settings => Entity.toHashtable(attribute.Settings);

        #endregion Properties

        #region Constructors

        internal Attribute(API.Server.V3.EntityAttribute value) : base(value.ID)
        {
            this.attribute = value;

            this.link = Entity.fromApi(value.Link) as Entity<Guid>;
        }

        #endregion Constructors

        #region Methods

        internal API.Server.V3.EntityAttribute attribute0() => attribute;

        internal static API.Server.V3.EntityAttributes attribute0(Entity item)
        {
            switch (item)
            {
                case Package: return ((Package)item).package0().Attributes;
                case PackageSnapshot: return ((PackageSnapshot)item).packageSnapshot0().Attributes;
                case ActionSet: return((ActionSet)item).actionSet0().Attributes;
                case Action: return((Action)item).action0().Attributes;
                case Filter: return((Filter)item).filter0().Attributes;
                default: return null;
            }
        }

        #endregion Methods
    }
}
