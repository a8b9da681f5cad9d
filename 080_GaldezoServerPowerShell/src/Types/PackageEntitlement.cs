/*
 * Wraps an API package entitlement, keyed by a string ID. It exposes the icons, publish, stage and
 * event data straight from the wrapped object, and its identity as a converted wrapper built once.
 */
using APIPackageEntitlement = Galdezo.API.Server.V3.PackageEntitlement;

namespace Galdezo.Server.PowerShell.Types
{
    public class PackageEntitlement : Entity<string>
    {
        private readonly APIPackageEntitlement _data;

        private readonly Identity _identity;

        public Identity Identity => _identity;

        public API.Server.V3.PackageEntitlementIcons Icons => _data.Icons;

        public API.Server.V3.PackageEntitlementPublish Publish => _data.Publish;

        public API.Server.V3.PackageEntitlementStage Stage => _data.Stage;

        public API.Server.V3.PackageEntitlementEvent[] Events => _data.Events;

        public bool Approver => _data.Approver;

        public bool Managed => _data.Managed;

        internal PackageEntitlement(API.Server.V3.PackageEntitlement data) : base(data.ID)
        {
            _data = data;
            // The as cast gives a null Identity, not an exception, when NewEntity returns a type
            // that is not an Identity.
            _identity = Identity.NewEntity(data.Identity) as Identity;
        }

        internal APIPackageEntitlement GetData()
        {
            return _data;
        }
    }
}
