using System;

namespace Galdezo.API.Service.V3
{
    // The enumerations the service's model names itself, with the server's names and values; the ones
    // its packages only hand on to the connector framework are the connector's (the project's Using aliases).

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

    [Flags]
    public enum IdentityType { Unknown = 0, User = 1, Group = 2, Device = 4, DeviceCollection = 8, Context = 0x10 }

    public enum PackageSnapshotType { Archived = 0, Cancelled = 1, Development = 25, Test = 50, Acceptance = 75, Production = 100 }

    public enum VariableType { Unknown = 0, Static = 1, Dynamic = 2 }
}
