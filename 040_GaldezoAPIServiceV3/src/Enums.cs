using System;

namespace Galdezo.API.Service.V3
{
    // The enumerations of the service's REST model, with the server's names and values.

    public enum ActionContext { Device, User, ElevatedUser, Server }

    public enum ActionSetFrequency { Always, OncePerUser, OncePerDevice, None }

    public enum ActionSetProcess { Sequential, SequentialIgnoreError, StopAtFirstEffectiveAction, StopAtFirstSuccessfulAction }

    public enum ActionSetType { Distribute, Install, Launch, Uninstall, Repair, Pull, PullRestore, PushBackup, PushInventory, Startup, Reboot, ConfigurationMoment }

    public enum EntityType
    {
        Unknown, System, Server, Zone, Tag, IdentitySource, Device, User, Group, DeviceCollection, Package, PackageSnapshot,
        ActionSet, Action, FilterSet, Filter, Workspace, Policy, Context, View, MailServer, License, Team, Authenticator, Connector,
        Credential, ScheduledTask, FilterCollection, Deployment, Content, IdentityProvider, Certificate, SystemUpdate, MailTemplate,
        AuthContract, PersonalPackage,
        SetupStore_Product = 80, SetupStore_Branch, SetupStore_Manufacturer, SetupStore_Version, SetupStore_Category, SetupStore_Cve,
        SetupStore_Language, SetupStore_File, SetupStore_Launch, SetupStore_Action, SetupStore_DetectionRule, SetupStore_VersionFile,
        SetupStore_KbArticle, SetupStore_ConfigurationWizard, SetupStore_Account, SetupStore_VersionStep, SetupStore_Application,
        Session = 200, Variable, Permission, Resource, Task, Approval
    }

    public enum FilterContext { Device, User, ElevatedUser }

    public enum FilterOperator { Equal, NotEqual, Contains, NotContains, StartsWith, EndsWith, GreaterThan, LessThan }

    [Flags]
    public enum FilterSetOperator { And = 0, Or = 1 }

    [Flags]
    public enum IdentityType { Unknown = 0, User = 1, Group = 2, Device = 4, DeviceCollection = 8, Context = 0x10 }

    public enum PackageEntitlementPublish { Hidden = 0, Catalog = 1, Workspace = 2, Forced = 3 }

    public enum PackageEvent { GaldezoLogon = 0, DeviceStartup = 1, Refresh = 2, SessionConnect = 4, SessionDisconnect = 5, SessionLock = 6, SessionUnlock = 7, AgentStartup = 8, DeviceShutdown = 9, UserLogin = 10, UserLogout = 11, NetworkChange = 12 }

    public enum PackageMediaType { Unknown = 0, Screenshot = 1, Video = 2, YouTube = 3, Banner = 4 }

    public enum PackageSnapshotType { Archived = 0, Cancelled = 1, Development = 25, Test = 50, Acceptance = 75, Production = 100 }

    public enum VariableType { Unknown = 0, Static = 1, Dynamic = 2 }
}
