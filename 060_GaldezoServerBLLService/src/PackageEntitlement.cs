/*
 * Wraps a single business-layer package entitlement as a read-only REST entity, keyed by its
 * string ID. Each property forwards straight to the wrapped entitlement on every read. Instances
 * are built by PackageEntitlements, which wraps only Production-stage entitlements.
 */
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Server.BLL.Service
{
    public class PackageEntitlement : Entity<string>
    {
        private readonly global::Galdezo.Server.BLL.PackageEntitlement entity;

        public override string ID { get { return entity.ID; } }

        [RestProperty()]
        public IdentityRef Identity { get { return entity.IdentityRef; } }

        [RestProperty()]
        public PackageEntitlementPublish Publish { get { return entity.Publish; } }

        [RestProperty()]
        public PackageEntitlementStage Stage { get { return entity.Stage; } }

        /// <summary>
        /// The event sequence is handed back as the entitlement exposes it, without being wrapped
        /// in service-layer types.
        /// </summary>
        [RestProperty()]
        public IEnumerable<PackageEntitlementEvent> Events { get { return entity.Events; } }

        [RestProperty()]
        public PackageEntitlementIcons Icons { get { return entity.Icons; } }

        [RestProperty()]
        public bool Approver { get { return entity.Approver; } }

        internal PackageEntitlement(global::Galdezo.Server.BLL.PackageEntitlement entity)
        {
            this.entity = entity;
        }
    }
}
