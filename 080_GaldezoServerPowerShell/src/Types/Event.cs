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
        [RestProperty] public IdentityRef Identity { get; }
        [RestProperty] public EntityRef Source { get; }
        [RestProperty] public EntityRef Target { get; }
        [RestProperty] public Dictionary<string, object> Details => eventItem.Details;

        #endregion Properties

        #region Constructors

        internal Event(API.Event value) : base(value.ID)
        {
            eventItem = value;

            Identity = value.Identity != null ? IdentityRef.fromApi(value.Identity) : null;
            Source = value.Source != null ? EntityRef.fromApi(value.Source) : null;
            Target = value.Target != null ? EntityRef.fromApi(value.Target) : null;
        }

        #endregion Constructors

        #region Methods

        internal API.Event eventItem0() => eventItem;

        internal static API.Events eventItemCollectionOwner0(Entity item)
        {
            return item is Package ? ((Package)item).package0().Events
                : item is Device ? ((Device)item).device0().Events
                : item is Deployment ? ((Deployment)item).deployment0().Events
                : item is Identity ? ((Identity)item).identity0().Events
                : item is Zone ? ((Zone)item).zone0().Events
                : null;
        }

        internal static API.Events eventItemCollectionApplication0(Entity item)
        {
            return item is Authenticator ? ((Authenticator)item).authenticator0().AuditingEvents
                : item is AccessPolicy ? ((AccessPolicy)item).accessPolicy0().AuditingEvents
                : item is Category ? ((Category)item).category0().AuditingEvents
                : item is Certificate ? ((Certificate)item).certificate0().AuditingEvents
                : item is ConditionSet ? ((ConditionSet)item).conditionSet0().AuditingEvents
                : item is Connector ? ((Connector)item).connector0().AuditingEvents
                : item is Context ? ((Context)item).context0().AuditingEvents
                : item is Credential ? ((Credential)item).credential0().AuditingEvents
                : item is Device ? ((Device)item).device0().AuditingEvents
                : item is Deployment ? ((Deployment)item).deployment0().AuditingEvents
                : item is DeviceRegistration ? ((DeviceRegistration)item).deviceRegistration0().AuditingEvents
                : item is EventCollector ? ((EventCollector)item).eventCollector0().AuditingEvents
                : item is UserCollection ? ((UserCollection)item).userCollection0().AuditingEvents
                : item is DeviceCollection ? ((DeviceCollection)item).deviceCollection0().AuditingEvents
                : item is IdentitySourceAzureAD ? ((IdentitySourceAzureAD)item).identitySourceAzureAD0().AuditingEvents
                : item is IdentitySourceLdap ? ((IdentitySourceLdap)item).identitySourceLdap0().AuditingEvents
                : item is IdentitySourceLocal ? ((IdentitySourceLocal)item).identitySourceLocal0().AuditingEvents
                : item is License ? ((License)item).license0().AuditingEvents
                : item is MailServer ? ((MailServer)item).mailServer0().AuditingEvents
                : item is Package ? ((Package)item).package0().AuditingEvents
                : item is ScheduledTask ? ((ScheduledTask)item).scheduledTask0().AuditingEvents
                : item is Server ? ((Server)item).server0().AuditingEvents
                : item is Tag ? ((Tag)item).tag0().AuditingEvents
                : item is Team ? ((Team)item).team0().AuditingEvents
                : item is Zone ? ((Zone)item).zone0().AuditingEvents
                : item is ZoneDomain ? ((ZoneDomain)item).zoneDomain0().AuditingEvents
                : null;
        }

        #endregion Methods
    }
}
