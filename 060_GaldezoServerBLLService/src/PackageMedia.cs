/*
 * Wraps one business-layer media item of a package as a read-only REST entity keyed by a Guid.
 * Type, Name, Description and Url forward to the wrapped item on every read. Content is re-wrapped
 * per read, and a missing content stays null. PackageMediaCollection builds these wrappers for
 * both single lookups and listings.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.Server.BLL.Service
{
    using PackageMediaType = global::Galdezo.Server.Connector.PackageMediaType;

    public class PackageMedia : Entity<Guid>
    {
        private readonly global::Galdezo.Server.BLL.PackageMedia entity;

        public override Guid ID { get { return entity.ID; } }

        [RestProperty()]
        public PackageMediaType Type
        {
            get
            {
                return entity.Type;
            }
        }

        [RestProperty()]
        public string Name
        {
            get
            {
                return entity.Name;
            }
        }

        [RestProperty()]
        public string Description
        {
            get
            {
                return entity.Description;
            }
        }

        [RestProperty()]
        public Uri Url
        {
            get
            {
                return entity.Url;
            }
        }

        [RestProperty()]
        public Content Content
        {
            get
            {
                // Reads the content once, so that the null test and the wrap below use the same
                // value.
                global::Galdezo.Server.BLL.Content content = entity.Content;

                // Media with no content reports null rather than a Content wrapping a null.
                return content == null ? null : new Content(content);
            }
        }

        internal PackageMedia(global::Galdezo.Server.BLL.PackageMedia entity)
        {
            this.entity = entity;
        }
    }
}
