/*
 * Presents one package shortcut from the business layer as a read-only REST entity: every property
 * reads straight through to the wrapped BLL.PackageShortcut, so values reflect that object at the
 * moment of each access rather than a copy taken at construction. Instances are made by
 * PackageShortcuts.List, one per shortcut of the parent snapshot.
 */
namespace Galdezo.Server.BLL.Service
{
    public class PackageShortcut : Entity<string>
    {
        private readonly BLL.PackageShortcut data;

        public override string ID
        {
            get
            {
                return this.data.ID;
            }
        }

        [Galdezo.Rest.RestProperty()]
        public Content Icon
        {
            get
            {
                // A missing icon yields null instead of an empty Content; otherwise a new Content
                // wrapper is built on every read.
                var content = data.Icon;

                if(content == null)
                {
                    return null;
                }

                return new Content(content);
            }
        }
        [Galdezo.Rest.RestProperty()]
        public string Collection
        {
            get
            {
                return this.data.Collection;
            }
        }
        [Galdezo.Rest.RestProperty]
        public string Name
        { 
            get
            {
                return this.data.Name;
            }
        }

        [Galdezo.Rest.RestProperty]
        public bool Enabled
        {
            get
            {
                return this.data.Enabled;
            }
        }

        [Galdezo.Rest.RestProperty]
        public string Description
        {
            get
            {
                return this.data.Description;
            }
        }

        internal PackageShortcut(BLL.PackageShortcut data)
        {
            this.data = data;
        }

    }
}
