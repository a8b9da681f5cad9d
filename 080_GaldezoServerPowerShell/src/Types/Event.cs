/*
 * Wraps an API event keyed by Guid, with every property marked RestProperty. Its identity, source
 * and target references are converted to wrapper refs once at construction. Two static helpers map
 * a wrapper entity to the event collection of the API object it wraps. GetEvents covers
 * operational events for a few entity kinds, and GetAuditingEvents covers auditing events for many
 * more. Both test types in a fixed order and return null for a null item or an unlisted type.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class Event : Entity<Guid>
    {
        private readonly API.Event eventItem;

        #region Properties

        [RestProperty] public API.EventKind Kind => eventItem.Kind;
        [RestProperty] public API.EventType Type => eventItem.Type;
        [RestProperty] public API.EventStatus Status => eventItem.Status;
        [RestProperty] public DateTime CreatedAt => eventItem.CreatedAt;
        /// <summary>
        /// Get-only auto-properties, assigned only in the constructor, unlike the pass-through
        /// properties around them.
        /// </summary>
        [RestProperty] public IdentityRef Identity { get; }
        [RestProperty] public EntityRef Source { get; }
        [RestProperty] public EntityRef Target { get; }
        /// <summary>
        /// Returns whatever dictionary the API object exposes, with no copying in this class.
        /// </summary>
        [RestProperty] public Dictionary<string, object> Details => eventItem.Details;

        #endregion Properties

        #region Constructors

        internal Event(API.Event value) : base(value.ID)
        {
            eventItem = value;

            // Each reference is converted only when present, so a null API reference stays null
            // instead of reaching the From converter.
            Identity = value.Identity != null ? IdentityRef.FromIdentityRef(value.Identity) : null;
            Source = value.Source != null ? EntityRef.FromEntityRef(value.Source) : null;
            Target = value.Target != null ? EntityRef.FromEntityRef(value.Target) : null;
        }

        #endregion Constructors

        #region Methods

        internal API.Event GetData() => eventItem;

        internal static API.Events GetEvents(Entity item)
        {
            // Device exposes its API data through ReleaseSerializationObject and Identity through
            // GetIdentity, so each branch calls the accessor its own type provides.
            return item is Package ? ((Package)item).GetData().Events
                : item is Device ? ((Device)item).ReleaseSerializationObject().Events
                : item is Deployment ? ((Deployment)item).GetData().Events
                : item is Identity ? ((Identity)item).GetIdentity().Events
                : item is Zone ? ((Zone)item).GetData().Events
                : null;
        }

        internal static API.Events GetAuditingEvents(Entity item)
        {
            // The chain stops at the first matching test, so derived types take their base branch.
            // AccessPolicyRole and AccessPolicyScript match AccessPolicy, both connector subtypes
            // match Connector, and the context and credential subtypes match their bases. Each
            // then reads AuditingEvents through the base accessor. EventCollector and
            // DeviceCollection are reached through GetCollector and ReleaseSerializationObject
            // rather than GetData.
            return item is Authenticator ? ((Authenticator)item).GetData().AuditingEvents
                : item is AccessPolicy ? ((AccessPolicy)item).GetData().AuditingEvents
                : item is Category ? ((Category)item).GetData().AuditingEvents
                : item is Certificate ? ((Certificate)item).GetData().AuditingEvents
                : item is ConditionSet ? ((ConditionSet)item).GetData().AuditingEvents
                : item is Connector ? ((Connector)item).GetData().AuditingEvents
                : item is Context ? ((Context)item).GetData().AuditingEvents
                : item is Credential ? ((Credential)item).GetData().AuditingEvents
                : item is Device ? ((Device)item).ReleaseSerializationObject().AuditingEvents
                : item is Deployment ? ((Deployment)item).GetData().AuditingEvents
                : item is DeviceRegistration ? ((DeviceRegistration)item).ReleaseSerializationObject().AuditingEvents
                : item is EventCollector ? ((EventCollector)item).GetCollector().AuditingEvents
                : item is UserCollection ? ((UserCollection)item).GetData().AuditingEvents
                : item is DeviceCollection ? ((DeviceCollection)item).ReleaseSerializationObject().AuditingEvents
                : item is IdentitySourceAzureAD ? ((IdentitySourceAzureAD)item).ReleaseSerializationObject().AuditingEvents
                : item is IdentitySourceLdap ? ((IdentitySourceLdap)item).ReleaseSerializationObject().AuditingEvents
                : item is IdentitySourceLocal ? ((IdentitySourceLocal)item).ReleaseSerializationObject().AuditingEvents
                : item is License ? ((License)item).GetLicense().AuditingEvents
                : item is MailServer ? ((MailServer)item).GetServer().AuditingEvents
                : item is Package ? ((Package)item).GetData().AuditingEvents
                : item is ScheduledTask ? ((ScheduledTask)item).GetData().AuditingEvents
                : item is Server ? ((Server)item).GetData().AuditingEvents
                : item is Tag ? ((Tag)item).GetData().AuditingEvents
                : item is Team ? ((Team)item).GetData().AuditingEvents
                : item is Zone ? ((Zone)item).GetData().AuditingEvents
                : item is ZoneDomain ? ((ZoneDomain)item).GetData().AuditingEvents
                : null;
        }

        #endregion Methods
    }
}
