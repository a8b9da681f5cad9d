/*
 * Wraps an API user collection. UserCollectionDynamic and UserCollectionStatic pass their data
 * through this constructor, and GetData returns the object as the base API collection type.
 */
using System;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class UserCollection : Entity<Guid>
    {
        private readonly API.Server.V3.UserCollection _data;

        public string Name => _data.Name;

        public IdentityCollectionType Type => _data.Type;

        public string Description => _data.Description;

        internal UserCollection(API.Server.V3.UserCollection data) : base(data.ID)
        {
            _data = data;
        }

        internal API.Server.V3.UserCollection GetData()
        {
            return _data;
        }
    }
}
