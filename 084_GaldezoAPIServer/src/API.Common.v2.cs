using Galdezo.API.Common;
using System;
using Galdezo.Json;

namespace Galdezo.API.Server
{
    //Action context JSON enumerator.
    public enum ActionContext
    {
        //The action can only be executed on the device.
        Device = 0,

        //The action can be executed on the device as the user associated with the action.
        User = 1,

        //The action can only be executed on device using the elevated override privileges of the device.
        ElevatedUser = 2,

        //The user associated with the action can execute the action at any of the target end-points for which the user has entitled the package.
        Server = 3,

        //The messages handler will execute the action using the designated credential, when no credential is pre-selected or the selected credential has expired the user will be prompted for credentials.
        CredentialUser = 4,

    }

    //Action set frequency JSON enumerator.
    public enum ActionSetFrequency
    {
        //Always execute the action.
        Always = 0,

        //Only execute during the first execution by the logged on user.
        PerUser = 1,

        //Only execute during the first execution.
        PerDevice = 2,

    }

    //Action set type enumerator.
    public enum ActionSetType
    {
        //Install the package version.
        Install = 0,

        //Launch the package version.
        Launch = 1,

        //Uninstall the package version.
        Uninstall = 2,

        //Distribute the package version.
        Distribute = 3,

        //Repair the package version.
        Repair = 4,
    }

    //Approval status enumerator for packages.
    public enum ApprovalStatus
    {
        //The use has not authorized the approval, but may do so by entering a message that will be validated by the approver.
        Pending = 0,

        //The user has authorized the approval and the package version will be downloaded and made available based on the entitlements of the package version.
        Accepted = 1,

        //The user declined the authorized approval and the package version will not be made available.
        Rejected = 2,
    }

    //Authentication type.
    public enum AuthType
    {
        //Default authentication is performed during authentication.
        Default = 0,

        //Connector authentication is performed during authentication.
        Connector = 1,

        //PowerShell authentication is performed during authentication.
        PowerShell = 2,

    }

    //Authenticator encryption enumerator.
    public enum AuthenticatorEncryption
    {
        //Not set.
        Unknown = 0,

        //Password based PAP encryption.
        PAP = 1,

    }

    //Authenticator type enumerator.
    public enum AuthenticatorType
    {
        //Not set.
        Unknown = 0,

        //RADIUS secret based authentication.
        RADIUS = 1,

    }

    //Collection member type enumerator.
    public enum CollectionMemberType
    {
        //A dynamic match to the designated criteria.
        Dynamic = 0,

        //An included static member.
        Include = 1,

        //An excluded static member.
        Exclude = 2,

    }

    //Collection type enumerator.
    public enum CollectionType
    {
        //Statically assigned members to the collection.
        Static = 0,

        //Automatically assigned dynamic members to the collection matching the specified context expression.
        Dynamic = 1,
    }

    //Connector method JSON enumerator.
    public enum ConnectorMethod
    {
        //Only update when the connector started manually.
        Ondemand = 0,

        //Synchronize during connector is scheduled at startup.
        Synchronize = 1,

    }

    //Connector package type JSON enumerator.
    public enum ConnectorPackageType
    {
        //Create a shortcut to the Galdezo Self-Service zone URI.
        Default = 0,

        //Create a managed Galdezo package.
        Managed = 1,

        //Create an unmanaged Galdezo package.
        Unmanaged = 2,

    }

    //Connector schedule type JSON enumerator.
    public enum ConnectorScheduleType
    {
        //The connector is checking for updates.
        CheckForUpdates = 0,

        //The connector is preparing for updates.
        PrepareUpdates = 1,

        //The connector is applying updates.
        ApplyUpdates = 2,

    }

    //Context search scope JSON enumerator.
    public enum ContextSearchScope
    {
        //Only return a single entry.
        Base = 0,

        //Search the entire container recursively.
        Subtree = 1,

    }

    //Credential type JSON enumerator.
    public enum CredentialType
    {
        //username and password are static in Galdezo data store.
        Static = 0,

        //username is static in Galdezo data store, password is retrieved from a credentials management solution during runtime.
        Template = 1,

        //username is static in Galdezo data store, password is retrieved from a credentials management solution during runtime and then cached.
        TemplateCache = 2,

    }

    //Entitlement action type JSON enumerator.
    public enum EntitlementActionType
    {
        //No entitlement action was triggered.
        None = 0,

        //The client was entitled to an anonymous launch action.
        Launch = 1,

        //The client was entitled to an anonymous install action.
        Install = 2,

    }

    //Entitlement publish type JSON enumerator.
    public enum EntitlementPublishType
    {
        //Not published.
        Hidden = 0,

        //Published in the catalog.
        Catalog = 1,

        //Published once.
        Once = 2,

        //Published forced elevated privileges.
        Forced = 3,

    }

    //Entity Attribute type JSON enumerator.
    public enum EntityAttributeType
    {
        //Data attribute.
        Data = 0,

        //Content based reference attribute.
        Content = 1,

        //Package based reference attribute.
        Package = 2,

        //Asset location based reference attribute.
        Location = 3,

        //Credential based reference attribute.
        Credential = 4,

        //Attribute connector reference attribute.
        Connector = 5,

        //Context based reference attribute.
        Context = 6,

        //No reference.
        None = 7,

    }

    //Entity attribute message type enumerator.
    public enum EntityMessageType
    {
        //A generic message.
        Unknown = 0,

        //A notification message.
        Notification = 1,

        //A review message.
        Review = 2,

        //A FAQ message.
        FAQ = 3,

        //A known issues message.
        KnownIssue = 4,

        //A problem report message.
        ProblemReport = 5,
    }

    //Entity type JSON enumerator.
    public enum EntityType
    {
        //Package entity.
        Package = 0,

        //Package entitlement entity.
        PackageEntitlement = 1,

        //Credential variable entity.
        CredentialVariable = 2,

    }

    //Entity view type JSON enumerator.
    public enum EntityViewType
    {
        //Internally built-in non-deletable view.
        Builtin = 0,

        //System view.
        System = 1,

        //Zone scoped view.
        Zone = 2,

        //User personalized view.
        Personal = 3,

    }

    //Event type enumerator.
    public enum EventType
    {
        //A galdezo user session event type.
        GaldezoLogon = 0,

        //A device startup event type.
        DeviceStartup = 1,

        //A refresh event type.
        Refresh = 2,

        //A now event type.
        Now = 3,

        //A user session connect event type.
        SessionConnect = 4,

        //A user session disconnect event type.
        SessionDisconnect = 5,

        //A user session lock event type.
        SessionLock = 6,

        //A user session unlock event type.
        SessionUnlock = 7,

        //An agent startup event type.
        AgentStartup = 8,

        //No listening event.
        None = -1,
    }
}
