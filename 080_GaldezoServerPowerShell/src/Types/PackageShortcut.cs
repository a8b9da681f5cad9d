/*
 * Wraps an API package shortcut, converting its icon once at construction through Content.fromApi
 * and reading every other property from the wrapped object; GetData returns that same object.
 */
using APIPackageShortcut = Galdezo.API.Server.V3.PackageShortcut;

namespace Galdezo.Server.PowerShell.Types
{
    public class PackageShortcut : Entity<string>
    {
        private readonly APIPackageShortcut _data;

        private readonly Content _icon;

        public string Name => _data.Name;

        public Content Icon => _icon;

        public bool Enabled => _data.Enabled;

        public string Description => _data.Description; 

        public bool Managed => _data.Managed;

        public string Collection => _data.Collection;

        internal PackageShortcut(APIPackageShortcut data) : base(data.ID)
        {
            _data = data;
            // Later changes to data.Icon are not picked up by Icon.
            _icon = Content.fromApi(data.Icon);
        }

        internal APIPackageShortcut GetData()
        {
            return _data;
        }
    }
}
