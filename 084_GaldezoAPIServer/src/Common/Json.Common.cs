using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server.Common
{
    //Action JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Action
    {
        //The unique action identifier.
        [JsonProperty()]
        public Guid actionId;

        //The type of action context: Device, User, ElevatedUser, Server or CredentialUser.
        [JsonProperty()]
        public ActionContext context;

        //The command line parameters.
        [JsonProperty()]
        public string data;

        //The conditional filters for the action.
        [JsonProperty()]
        public Filters filters;

        //Flags if any error returned by the action should be ignored.
        [JsonProperty()]
        public bool ignoreError;

        //The friendly action name.
        [JsonProperty()]
        public string name;

        [JsonProperty()]
        public string type;

        //The action specific upload content.
        [JsonProperty()]
        public List<ActionContent> content;

        //The attributes to pass in with the request phase.
        [JsonProperty()]
        public List<EntityAttribute> attributes;

        //The credential identifier used by the action.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Guid? credentialId;

        //The credential used by the action.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Credential credential;

        //Answer new Action.
        public Action()
        {
            return;
        }
    }

    //Action content JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ActionContent
    {
        //Answer new ActionContent.
        public ActionContent()
        {
            return;
        }

        //The unique content identifier.
        [JsonProperty()]
        public Guid contentId;

        //The filename of the file to be applied during this phase.
        [JsonProperty()]
        public string filename;

        //The friendly content name.
        [JsonProperty()]
        public string name;

        //The content hash, useful to determine if the file was updated.
        [JsonProperty()]
        public string hash;

        //The total file size.
        [JsonProperty()]
        public long size = -1L;
    }

    //Action set JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ActionSet
    {
        //Flags if any error returned by the action should be ignored.
        [JsonProperty()]
        public bool ignoreError;

        //Flags if this action should actually only handle a single action.
        [JsonProperty()]
        public bool singleAction;

        //The execution frequency of the action: Always, PerUser or PerDevice.
        [JsonProperty()]
        public ActionSetFrequency frequency;

        //The actions to perform during this phase.
        [JsonProperty()]
        public List<Action> actions = new List<Action>();

        //Answer new ActionSet.
        public ActionSet()
        {
            return;
        }
    }

    /// <summary>
    /// Details of an attribute data connector setting.
    /// </summary>
    [JsonObject()]
    public class AttributeDataConnectorSetting
    {
        /// <summary>
        /// The identifier for the attribute data connector setting.
        /// </summary>
        [JsonProperty(Required = true)]
        public string id;

        /// <summary>
        /// The attribute asset data connector value.
        /// </summary>
        [JsonProperty()]
        public string value;

        /// <summary>
        /// Flags if the setting is checked.
        /// </summary>
        [JsonProperty()]
        public bool @checked = true;

        //Answer new AttributeDataConnectorSetting
        public AttributeDataConnectorSetting()
        {
            return;
        }
    }

    /// <summary>
    /// Details of an attribute data connector.
    /// </summary>
    [JsonObject()]
    public class AttributeDataConnector
    {
        /// <summary>
        /// The resource identifier of the attribute data connector.
        /// </summary>
        [JsonProperty(Required = true)]
        public string resourceId;

        /// <summary>
        /// The version of the attribute data connector.
        /// </summary>
        [JsonProperty(Required = true)]
        public string version;

        /// <summary>
        /// The managed state.
        /// </summary>
        [JsonProperty()]
        public bool managed;

        /// <summary>
        /// The entitlements state.
        /// </summary>
        [JsonProperty()]
        public bool entitlements;

        /// <summary>
        /// The settings for the attribute data connector.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public List<AttributeDataConnectorSetting> settings;

        //Answer new AttributeDataConnector.
        public AttributeDataConnector()
        {
            return;
        }
    }

    /// <summary>
    /// Details of an attribute data content reference.
    /// </summary>
    [JsonObject()]
    public class AttributeDataContent
    {
        /// <summary>
        /// The filename of the attribute data when stored on the server.
        /// </summary>
        [JsonProperty()]
        public string filename;

        //Answer new AttributeDataContent.
        public AttributeDataContent()
        {
            return;
        }
    }

    /// <summary>
    /// Details of a account credential.
    /// </summary>
    public class Credential
    {
        /// <summary>
        /// The account credential identifier.
        /// </summary>
        [JsonProperty(Required = true)]
        public Guid credentialId;

        /// <summary>
        /// The friendly account credential name.
        /// </summary>
        [JsonProperty()]
        public string name;

        // Answer new Credential.
        public Credential()
        {
            return;
        }
    }

    //Entitlement JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Entitlement
    {
        //Identity entry with entitlement to the package.
        [JsonProperty()]
        public JsonIdentityBase identity;

        //Event triggers and security override elevation for entitlement actions.
        [JsonProperty()]
        public EntitlementEvents events;

        //The icon locations to display for this entitlement.
        [JsonProperty()]
        public EntitlementIcons icons;

        //The entitlement publish type: Hidden never show on the catalog, Catalog will show as a found entry on the catalog, Once will be shown only once in the workspace, Forced will make the package forcefully installed in designated location.
        [JsonProperty()]
        public EntitlementPublishType publish;

        //Flags if the package version can be approved or revoked directly by the user.
        [JsonProperty()]
        public bool approver;

        //Answer new Entitlement.
        public Entitlement()
        {
            return;
        }
    }

    //Entity Attribute JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class EntityAttribute
    {
        //The unique attribute name.
        [JsonProperty()]
        public string name;

        //The attribute type.
        [JsonProperty()]
        public EntityAttributeType type;

        //The linked asset (like data content, asset content, package or asset location link) identifier when required.
        [JsonProperty()]
        public Guid link;

        //The attribute data when required.
        [JsonProperty()]
        public Dictionary<string, object> data;

        //The updated attribute data entity values tested successfully when required.
        [JsonProperty()]
        public Dictionary<string, object> entity;

        //Answer new EntityAttribute.
        public EntityAttribute()
        {
            return;
        }
    }

    //Filter JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Filter
    {
        //The type of filter being performed.
        [JsonProperty()]
        public string type;

        //The value used by the type of filter operation.
        [JsonProperty()]
        public string value;

        //The additional data for the type of filter operation.
        [JsonProperty()]
        public string data;

        //The type of operation applied to the filter.
        [JsonProperty()]
        public FilterOperator @operator;

        //The attributes used by the filter.
        [JsonProperty()]
        public List<EntityAttribute> attributes;

        //Answer new Filter.
        public Filter()
        {
            return;
        }
    }

    //Filters JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Filters
    {
        //The operator to use between different filter sets: AND or OR
        [JsonProperty()]
        public FilterSetOperator @operator;

        //The filterset.
        [JsonProperty()]
        public List<FilterSet> filterSets = new List<FilterSet>();

        //Answer new Filters.
        public Filters()
        {
            return;
        }
    }

    //FilterSet JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class FilterSet
    {
        //The filters to perform during this phase.
        [JsonProperty()]
        public List<Filter> filters = new List<Filter>();

        //Answer new FilterSet.
        public FilterSet()
        {
            return;
        }
    }

    //Package JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Package
    {
        //The package identifier.
        [JsonProperty()]
        public Guid packageId;

        //The version identifier.
        [JsonProperty(Name = "version")]
        public Guid versionId;

        //The version name.
        [JsonProperty(Name = "versionName")]
        public string version;

        //The type of package.
        [JsonProperty()]
        public PackageType type;

        //The icon identifier when an icon is set.
        [JsonProperty()]
        public Guid? icon;

        //The name of the package including the package version.
        [JsonProperty()]
        public string name;

        //The basic name that describes the package including the package version.
        [JsonProperty()]
        public string displayName;

        //The description that describes the package including the package version.
        [JsonProperty()]
        public string description;

        //The variables for this package version which are included in the actions using %name% definitions.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public VariableSet variables;

        //The conditional filter for the use of this package.
        [JsonProperty()]
        public Filters filters;

        //The attributes to associate with the package.
        [JsonProperty()]
        public List<EntityAttribute> attributes;

        //The entitlements to associate with the package.
        [JsonProperty()]
        public List<Entitlement> entitlements;

        //The dependecies to associate with the package.
        [JsonProperty()]
        public List<PackageDependency> dependencies;

        //The distribute action set for the package version.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ActionSet distribute;

        //The install action set for package version.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ActionSet install;

        //The launch action set for package version.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ActionSet launch;

        //The uninstall action set for package version.
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ActionSet uninstall;

        //Flags if this package is actively being provisioned.
        [JsonProperty()]
        public bool enabled = true;

        //Answer new Package
        public Package()
        {
            return;
        }
    }

    //Package dependency JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PackageDependency
    {
        //The package identifier dependency.
        [JsonProperty()]
        public Guid packageId;

        //The package name dependency.
        [JsonProperty()]
        public string name;

        //Answer new PackageDependency.
        public PackageDependency()
        {
            return;
        }
    }

    //Var set JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class VariableSet
    {
        //The variables being set for this action.
        [JsonProperty(DictionaryFormat = DictionaryFormat.Array)]
        public Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        //Answer new VarSet.
        public VariableSet()
        {
            return;
        }
    }

    //Entitlement event JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class EntitlementEvent
    {
        //The set of actions for this event.
        [JsonProperty()]
        public ActionSetType actionSet;

        //The launch delay time in seconds.
        [JsonProperty()]
        public int? delay;

        //Answer new EntitlementEvent.
        public EntitlementEvent()
        {
            return;
        }
    }

    //Entitlement events JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class EntitlementEvents
    {
        //The onLogon event.
        [JsonProperty()]
        public EntitlementEvent onLogon;

        //The onRefresh event.
        [JsonProperty()]
        public EntitlementEvent onRefresh;

        //The onStartup event.
        [JsonProperty()]
        public EntitlementEvent onStartup;

        //Answer new EntitlementEvents.
        public EntitlementEvents()
        {
            return;
        }
    }

    //Entitlement icons JSON object.
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class EntitlementIcons
    {
        //Create shortcut on galdezo workspace.
        [JsonProperty()]
        public bool workspace;

        //Create shortcut on desktop.
        [JsonProperty()]
        public bool desktop;

        //Create shortcut on task-bar.
        [JsonProperty()]
        public bool taskBar;

        //Create shortcut in start-menu.
        [JsonProperty()]
        public bool startMenu;

        //Answer new EntitlementIcons.
        public EntitlementIcons()
        {
            return;
        }
    }
}
