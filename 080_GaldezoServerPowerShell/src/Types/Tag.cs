/*
 * Wraps an API tag, reading name, color, type and flags live from the wrapped object, while the
 * icon is converted once through Content.fromApi in the constructor.
 */
using System;
using APITag = Galdezo.API.Server.V3.Tag;

namespace Galdezo.Server.PowerShell.Types
{
    public class Tag : Entity<Guid>
    {
        private readonly APITag _data;

        private readonly Content _icon;

        public string Name => _data.Name;

        public Content Icon => _icon;

        public string Color => _data.Color;

        public API.Server.V3.TagType Type => _data.Type;

        public string Description => _data.Description; 

        public bool Builtin => _data.Builtin;

        public bool Managed => _data.Managed;

        internal Tag(APITag data) : base(data.ID)
        {
            _data = data;
            // A later change to data.Icon is not seen by Icon.
            _icon = Content.fromApi(data.Icon);
        }

        internal APITag GetData()
        {
            return _data;
        }
    }
}
