#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Galdezo.Cache;
using Galdezo.Rest;

#endregion

namespace Galdezo.Server.BLL.Service
{
    public class Attribute
        : Entity< string >
    {
        private readonly EntityAttribute _entityAttribute;

        internal Attribute( EntityAttribute entityAttribute )
        {
            _entityAttribute = entityAttribute;
        }

        public override string ID
        {
            get
            {
                return _entityAttribute.ID;
            }
        }

        [ RestProperty ]
        public EntityType Type
        {
            get
            {
                return _entityAttribute.Type;
            }
        }

        [ RestProperty ]
        public Dictionary< string, object > Settings
        {
            get
            {
                return _entityAttribute.Settings;
            }
        }

        [ RestProperty ]
        public Entity<Guid> Link
        {
            get
            {
                var link = _entityAttribute.Link;

                if( link is BLL.Content )
                    return new Content( (BLL.Content)link );

                return null;
            }
        }


        [ RestProperty ]
        public EntityRef Reference
        {
            get
            {
                return _entityAttribute.Reference;
            }
        }
        
    }
}
