/*
 * Wraps an API package for PowerShell. The scalar properties read live from the wrapped object,
 * while the icon is converted once in the constructor, and GetData returns the wrapped instance so
 * commands can change it directly.
 */
using System;
using APIPackage = Galdezo.API.Server.V3.Package;

namespace Galdezo.Server.PowerShell.Types
{
    public class Package : Entity<Guid>
    {
        private readonly APIPackage _data;

        private readonly Content _icon;

        public string Name => _data.Name;

        public Content Icon => _icon;

        public string Type => _data.Type;

        public string DisplayName => _data.DisplayName;

        public string Excerpt => _data.Excerpt; 

        public string Description => _data.Description; 

        public string Notes => _data.Notes; 

        public string Website => _data.Website; 

        public int Priority => _data.Priority; 

        public bool Enabled => _data.Enabled; 

        public bool Offline => _data.Offline; 

        public bool AutoLaunchable => _data.AutoLaunchable; 

        public bool Featured => _data.Featured; 

        public bool Web => _data.Web;

        internal Package(APIPackage data) : base(data.ID)
        {
            _data = data;
            // The icon is built at construction, so a later change to data.Icon is not seen
            // through the Icon property.
            _icon = Content.fromApi(data.Icon);
        }

        internal APIPackage GetData()
        {
            return _data;
        }
    }
}
