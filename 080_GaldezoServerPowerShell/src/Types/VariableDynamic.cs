/*
 * Wraps a dynamic variable, adding its Path and a Link converted once through Entity.NewEntity.
 */
using System;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class VariableDynamic : Variable
    {
        private readonly API.Server.V3.VariableDynamic _data;

        private readonly Entity<Guid> _link;

        public Entity<Guid> Link => _link;

        public string Path => _data.Path;

        internal VariableDynamic(API.Server.V3.VariableDynamic data) : base(data)
        {
            _data = data;
            // The as cast yields a null Link when the converted entity is not keyed by a Guid.
            _link = Entity.NewEntity(data.Link) as Entity<Guid>;
        }

        internal new API.Server.V3.VariableDynamic GetData()
        {
            return _data;
        }
    }
}
