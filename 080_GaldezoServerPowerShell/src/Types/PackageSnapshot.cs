/*
 * Wraps an API package snapshot. The creator and last-modifier references are converted once in
 * the constructor into IdentityRef wrappers, while name, type, description and timestamps are read
 * live from the wrapped object.
 */
using System;
using Galdezo.API.Server.V3;
using APIPackageSnapshot = Galdezo.API.Server.V3.PackageSnapshot;

namespace Galdezo.Server.PowerShell.Types
{
    public class PackageSnapshot : Entity<Guid>
    {
        private readonly APIPackageSnapshot _data;

        private readonly IdentityRef _createdBy;

        private readonly IdentityRef _modifiedBy;

        public string Name => _data.Name;

        public PackageSnapshotType Type => _data.Type;

        public string Description => _data.Description; 

        public IdentityRef CreatedBy => _createdBy;

        public DateTime CreatedAt => _data.CreatedAt;

        public IdentityRef ModifiedBy => _modifiedBy;

        /// <summary>
        /// ModifiedAt is nullable, unlike CreatedAt, so a snapshot can carry no modification time.
        /// </summary>
        public DateTime? ModifiedAt => _data.ModifiedAt;

        internal PackageSnapshot(APIPackageSnapshot data) : base(data.ID)
        {
            _data = data;
            _createdBy = Types.IdentityRef.FromIdentityRef(data.CreatedByRef);
            _modifiedBy = Types.IdentityRef.FromIdentityRef(data.ModifiedByRef);
        }

        internal APIPackageSnapshot GetData()
        {
            return _data;
        }
    }
}
