/*
 * A package media item persisted as a system entity attribute whose ID is a marker prefix followed
 * by the media's GUID. Its name, description, type, managed id and URL live as keys in the
 * attribute's settings: Initialize reads them when an existing attribute is loaded, and
 * InternalCommit writes them back after a rights check and type-dependent validation. The linked
 * content is the attribute's link, and a thumbnail is generated from it on first read for
 * screenshot and banner types.
 */
using System;
using System.Collections.Generic;
using Database = Galdezo.Server.BLL.Database;
using Galdezo.DAL;
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class PackageMedia : Entity<Guid>
    {
        #region -- Constructors --

        public PackageMedia()
        {
            // Sequential GUIDs give ordered IDs; the attribute ID is built from this value, so it
            // is set first.
            this.id = SequentialGuid.NewGuid();

            this.attribute = new EntityAttribute(new Galdezo.Server.DAL.EntityAttribute()
            {
                ID = PackageMedia.ID_MARKER + ID.ToString(),
                System = true
            });
        }
        internal PackageMedia(EntityAttribute eav)
        {
            // Strips exactly the marker's length and parses the rest; an ID without a valid GUID
            // after the prefix throws.
            if (!Guid.TryParse(eav.ID.Substring(PackageMedia.ID_MARKER.Length), out this.id))
                throw new InvalidOperationException();

            this.attribute = eav;

            // A new attribute has no stored settings yet, so reading them is skipped.
            if (eav.ObjectState != DataObjectState.New)
                Initialize();
        }
        protected void Initialize()
        {
            // Each key is optional; a type that is not a PackageMediaType name or number, or an
            // unparsable URL, leaves the property at its default.
            if (attribute.Settings != null)
            {
                if (this.attribute.Settings.TryGetValue(Setting_Name, out var name))
                    Name = name?.ToString();

                if (this.attribute.Settings.TryGetValue(Setting_Description, out var description))
                    Description = description?.ToString();

                if (this.attribute.Settings.TryGetValue(Setting_Type, out var type))
                {
                    if (Enum.TryParse<PackageMediaType>(type?.ToString(), out var mediaType))
                        Type = mediaType;
                }
                if (this.attribute.Settings.TryGetValue(Setting_ManagedId, out var m))
                    managedId = m?.ToString();

                if (this.attribute.Settings.TryGetValue(Setting_Url, out var url))
                {
                    if (Uri.TryCreate(url?.ToString(), UriKind.RelativeOrAbsolute, out var uri))
                        Url = uri;
                }
            }
        }

        #endregion
        #region -- Variables --

        private readonly EntityAttribute attribute;
        private readonly Guid id;

        private Content thumbnail;
        private readonly object thumbnailGenerationLock = new object();

        #endregion
        #region -- Properties --

        [RestProperty]
        public override Guid ID => id;

        [RestProperty]
        public PackageMediaType Type { get; set; }

        [RestProperty]
        public string Name { get; set; }

        [RestProperty]
        public string Description { get; set; }

        /// <summary>
        /// True when a managed id is set.
        /// </summary>
        [RestProperty]
        public bool Managed
        {
            get => managedId != null;
            internal set => managedId = null;
        }
        internal string managedId { get; set; }

        [RestProperty(Nullable = true)]
        public Content Content
        {
            get => attribute.Link as Content;
            set => attribute.Link = value;
        }

        [RestProperty]
        public Content Thumbnail
        {
            get
            {
                // A cached thumbnail is returned without locking; the lock is taken only to build
                // one.
                var content = thumbnail;

                if (content == null)
                {
                    var contentItem = attribute.Link as Content;
                    if (contentItem != null)
                    {
                        lock (thumbnailGenerationLock)
                        {
                            // Re-checked under the lock so concurrent readers generate the
                            // thumbnail only once.
                            if (thumbnail != null)
                                return thumbnail;

                            try
                            {
                                // Only screenshots and banners get thumbnails; for other types it
                                // stays null and nothing is cached, so each read tries again.
                                switch (Type)
                                {
                                    case PackageMediaType.Screenshot:
                                        thumbnail = contentItem.CreateThumbnail(640, 360);
                                        break;

                                    case PackageMediaType.Banner:
                                        thumbnail = contentItem.CreateThumbnail(1000, 275);
                                        break;
                                }
                                if (thumbnail != null)
                                    thumbnail.MediaReadLink = str.elr("", 61648) + (Parent as Package).ID.ToString() + str.elr("", 61040) + this.ID.ToString() + str.elr("", 59899);
                            }
                            catch
                            {
                                //If anything goes wrong, thumbnail should remain null to signify that we could not generate the thumbnail.
                            }
                        }
                    }
                }
                return thumbnail;
            }
        }

        [RestProperty]
        public Uri Url { get; set; }

        /// <summary>
        /// Access checks defer to the owning entity.
        /// </summary>
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        public override IEntity Parent => attribute.Parent;

        internal Guid parentId
        {
            get => attribute.ParentID;
            set => attribute.ParentID = value;
        }
        internal DataObjectState objectState => attribute.ObjectState;

        #endregion
        #region -- Functions --

        protected override void InternalCommit(EnvironmentContext context)
        {
            // Creating needs the create right, changing an existing media the modify right.
            if (!Authorized(context, attribute.ObjectState == DataObjectState.New ? PackageRight.RIGHT_CREATE : PackageRight.RIGHT_MODIFY))
                throw new RestAccessDeniedException();

            // YouTube media needs a URL; every other type needs linked content.
            switch (Type)
            {
                case PackageMediaType.YouTube:
                    if (Url == null)
                        throw new ArgumentException("Url is required for YouTube, Vimeo, banner and screenshot types.", "Url");
                    break;

                default:
                    if (!attribute.LinkID.HasValue)
                        throw new ArgumentException("Content is required for video, image and HTML medias.", "Content");
                    break;
            }
            if (attribute.Settings == null)
                attribute.Settings = new Dictionary<string, object>();

            // Null properties remove their key, so clearing a value persists instead of keeping
            // the old one.
            if (Name != null)
                attribute.Settings[Setting_Name] = Name;
            else
                attribute.Settings.Remove(Setting_Name);

            if (Description != null)
                attribute.Settings[Setting_Description] = Description;
            else
                attribute.Settings.Remove(Setting_Description);

            if (managedId != null)
                attribute.Settings[Setting_ManagedId] = managedId;
            else
                attribute.Settings.Remove(Setting_ManagedId);

            if (Url != null)
                attribute.Settings[Setting_Url] = Url;
            else
                attribute.Settings.Remove(Setting_Url);

            // Type is stored as its integer; Initialize reads it back via ToString, and
            // Enum.TryParse accepts numeric strings, so 2 round-trips as "2".
            attribute.Settings[Setting_Type] = (int)Type;
            attribute.System = true;

            // The write runs elevated because this method has already checked the caller's rights.
            attribute.Commit(context.Elevated);
        }
        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, PackageRight.RIGHT_DELETE))
                throw new RestAccessDeniedException();

            // The delete right is checked here, then the attribute is removed with elevated
            // rights.
            attribute.Delete(context.Elevated);
        }
        #endregion
        #region -- Internals --

        /// <summary>
        /// Prefix of every media attribute ID; the attribute constructor removes exactly this many
        /// characters before parsing the GUID.
        /// </summary>
        internal static readonly string ID_MARKER = str.elr("", 62242);

        // Keys of the media's settings in its attribute.
        private const string Setting_Name = "name";
        private const string Setting_Description = "description";
        private const string Setting_Type = "type";
        private const string Setting_ManagedId = "managedId";
        private const string Setting_Url = "url";

        #endregion
    }
}
