using System;

namespace Galdezo.API.Server.V3
{
    // The enumerations of the server's REST model, with the server's names and values: each mirrors
    // the type the server writes (Galdezo.Server.BLL and the connector and identity source plug-ins).

    public enum AccessPolicyType { Script = 0, Role = 1, Team = 2 }

    public enum AcmeProvider { LetsEncrypt }

    public enum ActionContext { Device, User, ElevatedUser, Server }

    public enum ActionSetFrequency { Always, OncePerUser, OncePerDevice, None }

    public enum ActionSetProcess { Sequential, SequentialIgnoreError, StopAtFirstEffectiveAction, StopAtFirstSuccessfulAction }

    public enum ActionSetType { Distribute, Install, Launch, Uninstall, Repair, Pull, PullRestore, PushBackup, PushInventory, Startup, Reboot, ConfigurationMoment }

    // Preconfigured: the agent download packed with the zone's settings.
    public enum AgentFormat { WindowsInstaller, WindowsExecutable, Preconfigured }

    public enum AgentPlatform { Windows, MacOS }

    public enum AgentType { Windows }

    public enum AuthenticationMethod { Login, HTTP, NTLM, Federated, TokenExchange }

    public enum AuthenticatorAuthType { Challange, Challenge = 0, OTP }

    public enum BrowserType { Default, InternetExplorer, Firefox, Chrome, Opera, Edge, Safari }

    public enum ConnectorDirection { Pull, Push }

    public enum ConnectorMethod { Ondemand, Synchronize }

    public enum ConnectorPackageType { Default, Managed, Unmanaged }

    public enum ContextType { Script, Filter }

    public enum CredentialType { Static, Template }

    public enum CredentialVerify { Disabled, IdentitySource }

    public enum DeploymentActionType { Package }

    public enum DevicePlatformArchitecture { Unknown, x86, x64, ARM, ARM64 }

    public enum DevicePlatformOS { Unknown, Windows, Linux, macOS, iOS, Android, WindowsPhone }

    public enum DevicePlatformType { Unknown, Workstation, Server, ThinClient, Phone, Tablet }

    public enum EntityType
    {
        Unknown, System, Server, Zone, Tag, IdentitySource, Device, User, Group, DeviceCollection, Package, PackageSnapshot,
        ActionSet, Action, FilterSet, Filter, Workspace, Policy, Context, View, MailServer, License, Team, Authenticator, Connector,
        Credential, ScheduledTask, FilterCollection, Deployment, Content, IdentityProvider, Certificate, SystemUpdate, MailTemplate,
        AuthContract, PersonalPackage, Category, DeviceRegistration, EventCollector,
        SetupStore_Product = 80, SetupStore_Branch, SetupStore_Manufacturer, SetupStore_Version, SetupStore_Category, SetupStore_Cve,
        SetupStore_Language, SetupStore_File, SetupStore_Launch, SetupStore_Action, SetupStore_DetectionRule, SetupStore_VersionFile,
        SetupStore_KbArticle, SetupStore_ConfigurationWizard, SetupStore_Account, SetupStore_VersionStep, SetupStore_Application,
        Session = 200, Variable, Permission, Resource, Task, Approval
    }

    // Which list of a resource Events reads: its events or its audit trail.
    public enum EventKind { Events, Auditing }

    public enum EventStatus { Success, Failed, Denied, Information, Warning }

    public enum EventType { UserLogin, DistributePackage = 2, LaunchPackage, InstallPackage, UninstallPackage, UserLogoff, RepairPackage = 8 }

    public enum FilterContext { Device, User, ElevatedUser }

    public enum FilterOperator { Equal, NotEqual, Contains, NotContains, StartsWith, EndsWith, GreaterThan, LessThan }

    [Flags]
    public enum FilterSetOperator { And = 0, Or = 1 }

    public enum GaldezoLicenseOverUsage { Disabled = 0, Allow = 25, Informational = 50, Prompt = 75 }

    public enum GaldezoLicenseState { None = 0, Expired = 1, Invalid = 2, Active = 3, OverUsage = 4 }

    public enum IdentitySourceAzureADRedirectUriMethod { OAuth2 }

    public enum IdentitySourceAzureADUserPhoto { Disabled, Enabled }

    public enum IdentitySourceAzureADWriteMode { Disabled, GroupMembership }

    public enum IdentitySourceLdapContextSearchScope { Base, Subtree }

    public enum IdentitySourceLdapIDProperty { Name, ID }

    public enum IdentitySourceLdapRedirectUriMethod { OAuth2 }

    public enum IdentitySourceLdapSchemaType { ActiveDirectory = 1, eDirectory = 2, JumpCloud = 3 }

    public enum IdentitySourceLdapServerDiscovery { AutomaticDNS }

    public enum IdentitySourceLdapTokenType { AccessToken = 0, IdToken = 1 }

    public enum IdentitySourceLdapUserPhoto { Disabled, Enabled, Cached }

    public enum IdentitySourceLdapWriteMode { Disabled, Passwords, Enabled }

    [Flags]
    public enum IdentityType { Unknown = 0, User = 1, Group = 2, Device = 4, DeviceCollection = 8, Context = 0x10 }

    public enum LicenseType { Perpetual, SubscriptionMonthly, SubscriptionAnnual }

    public enum LicenseUnit { Unspecified = 0, Concurrent = 1, User = 2, Device = 3 }

    public enum PackageEntitlementPublish { Hidden = 0, Catalog = 1, Workspace = 2, Forced = 3 }

    public enum PackageEntitlementStage { Development = 25, Test = 50, Acceptance = 75, Production = 100 }

    public enum PackageEvent { GaldezoLogon = 0, DeviceStartup = 1, Refresh = 2, SessionConnect = 4, SessionDisconnect = 5, SessionLock = 6, SessionUnlock = 7, AgentStartup = 8, DeviceShutdown = 9, UserLogin = 10, UserLogout = 11, NetworkChange = 12 }

    public enum PackageSnapshotType { Archived = 0, Cancelled = 1, Development = 25, Test = 50, Acceptance = 75, Production = 100 }

    public enum PersonalPackageType { Unknown = 0, Uri = 1, Path = 2 }

    public enum ProcessDisplayType { Normal = 0, Minimized = 2, Maximized = 3 }

    public enum RadiusEncryptionType { Unknown = 0, PAP = 1 }

    public enum ResourceState { Disabled = 0, Enabled = 1, Unlicensed = 2, Unsupported = 3 }

    public enum ScheduledTaskTriggerType { Daily = 1, Weekly = 2, Monthly = 3, Interval = 4, ServerStartup = 10 }

    public enum ServerType { Unknown = 0, Primary = 1, Satellite = 2 }

    public enum TagType { Workspace = 0, Management = 1 }

    public enum TaskState { Queued = 0, InProgress = 1, Success = 2, Failed = 3, Cancelled = 4, Suspended = 5, Continue = 6 }

    public enum TeamPrivilege { User = 0, Publisher = 1, Editor = 2, Moderator = 3, Owner = 4 }

    public enum VariableType { Unknown = 0, Static = 1, Dynamic = 2 }
}
