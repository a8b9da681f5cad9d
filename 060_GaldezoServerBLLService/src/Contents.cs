/*
 * Exposes a zone's stored content to the REST layer, both as metadata properties and as a
 * downloadable stream. Content forwards metadata to the wrapped BLL.Content. It implements
 * IRestStreamProvider by casting that object to the same interface and delegating to it, except
 * that compression and cache prevention are fixed. Contents looks up one content by ID in the zone
 * under the elevated context, and any request to list them is rejected.
 */
#region

using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;

#endregion

namespace Galdezo.Server.BLL.Service
{
    public class Content
        : Entity< Guid >
        , IRestStreamProvider
    {
        private readonly BLL.Content _content;

        internal Content( BLL.Content content )
        {
            _content = content;
        }

        public override Guid ID
        {
            get
            {
                return _content.ID;
            }
        }


        [ RestProperty ]
        public string Hash
        {
            get
            {
                return _content.Hash;
            }
        }


        [ RestProperty ]
        public long Size
        {
            get
            {
                return _content.Size;
            }
        }


        [ RestProperty ]
        public DateTime Modified
        {
            get
            {
                return _content.Modified;
            }
        }


        [ RestProperty ]
        public string Filename
        {
            get
            {
                return _content.Filename;
            }
        }

        string IRestStreamProvider.ContentType
        {
            get
            {
                // The cast requires the wrapped BLL.Content to implement IRestStreamProvider and
                // throws InvalidCastException otherwise; every delegated stream member depends on
                // this.
                return ( (IRestStreamProvider)_content ).ContentType;
            }
        }


        string IRestStreamProvider.FileName
        {
            get
            {
                return ( (IRestStreamProvider)_content ).FileName;
            }
        }


        DateTime IRestStreamProvider.LastModified
        {
            get
            {
                return ( (IRestStreamProvider)_content ).LastModified;
            }
        }


        long IRestStreamProvider.Length
        {
            get
            {
                return ( (IRestStreamProvider)_content ).Length;
            }
        }


        bool IRestStreamProvider.AllowCompression
        {
            get
            {
                // Fixed at true for every content, whatever the wrapped object would report.
                return true;
            }
        }


        bool IRestStreamProvider.PreventCaching
        {
            get
            {
                return true;
            }
        }


        bool IRestStreamProvider.IsInline( RestRequestContext request )
        {
            return ( (IRestStreamProvider)_content ).IsInline( request );
        }


        global::System.IO.Stream IRestStreamProvider.GetStream( RestRequestContext request )
        {
            // The stream comes from the wrapped content; this wrapper neither opens nor disposes
            // it.
            return ( (IRestStreamProvider)_content ).GetStream( request );
        }
    }


    public class Contents
        : EntityCollection< Guid, Content >
    {
        private readonly BLL.Zone _zone;
        internal Contents( BLL.Zone zone )
        {
            _zone = zone;
        }

        protected override Content Get( EnvironmentContext context, Guid id, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // A null from the zone means there is no content with this id, and it is returned
            // unwrapped.
            var content = _zone.Contents.Get(context.Elevated, id, behavior, access );

            if( content != null )
                return new Content( content );

            return null;
        }


        protected override IEnumerable< Content > List( EnvironmentContext context, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) )
        {
            // Every REST request to list a zone's contents fails with a bad-request error;
            // contents are only reachable one at a time by ID.
            throw new RestBadRequestException();
        }
    }
}
