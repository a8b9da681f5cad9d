using Galdezo.Json;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.Connector
{
    [RestResource]
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class EntitlementIcons
    {
        [RestProperty]
        public bool Desktop { get; set; }

        [RestProperty]
        public bool Taskbar { get; set; }

        [RestProperty]
        public bool StartMenu { get; set; }

        [RestProperty]
        public bool MacDesktop { get; set; }
    }

    [RestResource]
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class EntitlementEvent
    {
        [RestProperty(Required = true)]
        public PackageEvent Type { get; set; }

        [RestProperty]
        public string Collection { get; set; }

        [RestProperty]
        public ActionSetType ActionSet { get; set; } = ActionSetType.Launch;
    }

    /// <summary>
    /// Represents a entitlement to an service or deliverable.
    /// </summary>
    [RestResource]
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Entitlement
    {
        /// <summary>
        /// The identity.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public Identity Identity { get; set; }

        /// <summary>
        /// Is the identity an approver.
        /// </summary>
        [RestProperty]
        public bool Approver { get; set; }

        /// <summary>
        /// Gets or sets the value indicating which software stage is presented to the user.
        /// </summary>
        /// <remarks>
        /// Can be used with <see cref="PackageEntitlementPublish.Workspace"/>.
        /// </remarks>
        [RestProperty]
        public PackageStageType Stage { get; set; } = PackageStageType.Production;

        /// <summary>
        /// Gets or sets the value indicating when to publish the software.
        /// </summary>
        [RestProperty]
        public PackageEntitlementPublish Publish { get; set; } = PackageEntitlementPublish.Workspace;

        [RestProperty(Nullable = false)]
        public EntitlementIcons Icons { get; set; } = new EntitlementIcons();

        [RestProperty(Nullable = false)]
        public List<EntitlementEvent> Events { get; set; } = new List<EntitlementEvent>();
    }
}
