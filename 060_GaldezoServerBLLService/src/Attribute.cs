/*
 * Wraps entity attributes, keyed by string, for the REST layer. Attribute forwards type, settings
 * and reference to the wrapped EntityAttribute and turns a content link into a Content wrapper.
 * Attributes forwards Get and List to the wrapped EntityAttributes under the elevated context and
 * wraps each result.
 */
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

        /// <summary>
        /// Only a link that is a BLL.Content comes out, as a Content wrapper; a null link or any
        /// other linked type gives null.
        /// </summary>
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

namespace Galdezo.Server.BLL.Service
{
    public class Attributes
        : EntityCollection< string, Attribute >
    {
        private readonly EntityAttributes _attributes;

        internal Attributes( EntityAttributes attributes )
        {
            _attributes = attributes;
        }

        protected override Attribute Get( EnvironmentContext context, string id, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // The underlying Get returns null for a missing attribute, and that null is passed on
            // unwrapped.
            var attribute = _attributes.Get( context.Elevated, id, behavior, access );

            if( attribute != null )
                return new Attribute( attribute );

            return null;
        }


        protected override IEnumerable< Attribute > List( EnvironmentContext context, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // Lazy iterator: the underlying List runs only when the result is enumerated, again on
            // each enumeration. Items keep the order it returns, since nothing is sorted.
            foreach( var item in _attributes.List( context.Elevated, behavior, access ) )
                yield return new Attribute( item );
        }
    }
}
