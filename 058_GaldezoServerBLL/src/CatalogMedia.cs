/*
 * Exposes one media record of a catalog package, such as a file or link, as a REST entity. Most
 * properties map directly onto the underlying media record. The thumbnail is built lazily and
 * cached, with a read link to this media item under its parent catalog item. Assigning Definition
 * attaches the media to a catalog item by its GUID ID. Commit and delete check create, modify or
 * delete permissions before writing under the elevated context.
 */
using System;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
    public class CatalogMedia : Entity<Guid>, IEntity
    {
        protected readonly PackageMedia media;

        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Self; }
        }

        [RestProperty]
        public override Guid ID
        {
            get { return media.ID; }
        }

        [RestProperty]
        public PackageMediaType Type
        {
            get { return media.Type; }
            set { media.Type = value; }
        }

        [RestProperty(Searchable = true)]
        public string Name
        {
            get { return media.Name; }
            set { media.Name = value; }
        }

        [RestProperty(Searchable = true)]
        public string Description
        {
            get { return media.Description; }
            set { media.Description = value; }
        }

        [RestProperty(Nullable = true)]
        public Content Content
        {
            get { return media.Content; }
            set { media.Content = value; }
        }

        /// <summary>
        /// Guards the one-time construction of cachedThumbnail when several threads read Thumbnail
        /// at once.
        /// </summary>
        private readonly object cachedThumbnailLock = new object();
        private Content cachedThumbnail;

        [RestProperty]
        public Content Thumbnail
        {
            get
            {
                // Checked without the lock for the common case, and checked again inside the lock
                // so only one thread builds the content.
                if (cachedThumbnail != null)
                    return cachedThumbnail;

                if (media.Thumbnail == null)
                    return cachedThumbnail;

                lock (cachedThumbnailLock)
                {
                    if (cachedThumbnail != null)
                        return cachedThumbnail;

                    try
                    {
                        // The read link is built from the parent's ID and this media's ID, which
                        // requires Parent to be a CatalogItem.
                        cachedThumbnail = new Content(media.Thumbnail) { MediaReadLink = $"/Catalog/{((CatalogItem)Parent).ID}/Media/{ID}/Read" };
                    }
                    catch
                    {
                    }

                    // If building the content threw, the result is null and cachedThumbnail stays
                    // unset, so a later read tries again.
                    return cachedThumbnail;
                }
            }
        }

        [RestProperty]
        public Uri Url
        {
            get { return media.Url; }
            set { media.Url = value; }
        }

        private CatalogItem parent;

        public override IEntity Parent
        {
            get { return parent; }
        }

        internal CatalogItem Definition
        {
            get { return parent; }
            set
            {
                Guid id;

                // The item ID is stored as a string; if it does not parse as a GUID, neither the
                // parent nor the media's parent ID is changed.
                if (Guid.TryParse(value.ID, out id))
                {
                    parent = value;

                    media.parentId = id;
                }
            }
        }

        /// <summary>
        /// A media object created this way has no parent until Definition is set, which
        /// CatalogMediaCollection.Add does.
        /// </summary>
        public CatalogMedia()
        {
            parent = null;
            media = new PackageMedia();
        }

        internal CatalogMedia(CatalogItem parent, PackageMedia media)
        {
            this.parent = parent;
            this.media = media;
        }

        protected override void InternalCommit(EnvironmentContext context)
        {
            var state = media.objectState;

            // The permission checked depends on whether the record is new: "media:create" for new
            // records, "media:modify" otherwise.
            if (!Authorized(context, (state == DataObjectState.New) ? "media:create" : "media:modify"))
                throw new RestAccessDeniedException();

            media.Commit(context.Elevated);
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, "media:delete"))
                throw new RestAccessDeniedException();

            media.Delete(context.Elevated);
        }
    }
}
