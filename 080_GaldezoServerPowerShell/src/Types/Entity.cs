/*
 * Static helpers move data between the wrapper types and the API objects they wrap. ToHashtable
 * and ToDictionary convert between the API's typed dictionaries and Hashtable in both directions.
 * NewEntity turns a raw API object into its wrapper by testing types in a fixed order, and falls
 * back to Identity.GetType when none match. GetID goes the other way and returns the API object
 * held by a wrapper. Both return object because the results mix Entity subclasses, non-entity
 * views such as EntityRef, and values passed through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	/// <summary>
	/// Holds no state of its own; subclasses get their ID through Entity&lt;TID&gt;. The static
	/// members here are conversion points shared by the wrappers; Filter.Settings, for one, calls
	/// ToHashtable.
	/// </summary>
	public abstract class Entity
	{
		/// <summary>
		/// Copies the entries into a new Hashtable, so edits to the result do not reach the API
		/// dictionary. A null argument makes the Hashtable constructor throw ArgumentNullException.
		/// </summary>
		internal static Hashtable ToHashtable(Dictionary<string, object> settings)
		{
			return new Hashtable(settings);
		}

		/// <summary>
		/// This overload is needed because Dictionary&lt;string, string&gt; does not convert to
		/// Dictionary&lt;string, object&gt;; it makes the same copy.
		/// </summary>
		internal static Hashtable ToHashtable(Dictionary<string, string> tags)
		{
			return new Hashtable(tags);
		}

		internal static Dictionary<string, object> ToDictionary(Hashtable settings)
		{
			return ToDictionary<object>(settings);
		}

		/// <summary>
		/// Builds a fresh dictionary presized to the table's count. Each key goes through ToString
		/// and each value through as T, so a value of the wrong type becomes null instead of
		/// throwing. For example, an entry 5 -&gt; "x" read with ToDictionary&lt;string&gt; gives
		/// "5" -&gt; "x", while 5 -&gt; 7 gives "5" -&gt; null.
		/// </summary>
		internal static Dictionary<string, T> ToDictionary<T>(Hashtable settings) where T : class
		{
			var output = new Dictionary<string, T>(settings.Count);
			foreach (DictionaryEntry entry in settings)
				output.Add(entry.Key.ToString(), entry.Value as T);
			return output;
		}

		/// <summary>
		/// Despite its name, this returns the whole API object behind a wrapper rather than an ID
		/// value, reading it through each type's own accessor. A null entity gives null. So does
		/// any wrapper type without a case here, such as MailServer, Group or EventCollector.
		/// </summary>
		internal static object GetID(Entity entity)
		{
			// Type patterns test the runtime type, and the first matching case wins. A new wrapper
			// that derives from a listed type would therefore fall into its base type's case
			// unless its own case is placed above it.
			switch (entity)
			{
				case null:
					break;
				case Package package:
					return package.GetData();
				case ConditionSet conditionSet:
					return conditionSet.GetData();
				case PackageSnapshot packageSnapshot:
					return packageSnapshot.GetData();
				case PackageShortcut packageShortcut:
					return packageShortcut.GetData();
				case ActionSet actionSet:
					return actionSet.GetData();
				case Action action:
					return action.GetData();
				case FilterSet filterSet:
					return filterSet.GetFilterSet();
				case Filter filter:
					return filter.GetFilter();
				case EntityFilter filter:
					return filter.GetEntityFilter();
				case IdentitySource identitySource:
					return identitySource.GetIdentitySource();
				case Category category:
					return category.GetData();
				case Tag tag:
					return tag.GetData();
				case Context context:
					return context.GetData();
				case Credential credential:
					return credential.GetData();
				case License license:
					return license.GetLicense();
				case Certificate certificate:
					return certificate.GetData();
				case Server server:
					return server.GetData();
				case Content content:
					return content.GetData();
				default:
					return null;
			}
			return null;
		}

		/// <summary>
		/// Maps a raw API object to its wrapper, and the first matching test wins. A derived API
		/// type must therefore be tested before its base, or the base test captures it and the
		/// caller gets the less specific wrapper. Any new branch has to keep that ordering.
		/// </summary>
		internal static object NewEntity(object obj)
		{
			if (obj is API.Package package)
				return new Package(package);
			if (obj is API.PackageSnapshot packageSnapshot)
				return new PackageSnapshot(packageSnapshot);
			if (obj is API.PackageShortcut packageShortcut)
				return new PackageShortcut(packageShortcut);
			if (obj is API.PackageEntitlement packageEntitlement)
				return new PackageEntitlement(packageEntitlement);
			if (obj is API.ActionSet actionSet)
				return new ActionSet(actionSet);
			if (obj is API.Action action)
				return new Action(action);
			if (obj is API.FilterSet filterSet)
				return new FilterSet(filterSet);
			if (obj is API.Filter filter)
				return new Filter(filter);
			if (obj is API.EntityFilter entityFilter)
				return new EntityFilter(entityFilter);
			if (obj is API.EntityAttribute entityAttribute)
				return new Attribute(entityAttribute);
			if (obj is API.Content content)
				return new Content(content);
			if (obj is API.Category category)
				return new Category(category);
			if (obj is API.Tag tag)
				return new Tag(tag);
			if (obj is API.License license)
				return new License(license);
			if (obj is API.ContextFilter contextFilter)
				return new ContextFilter(contextFilter);
			if (obj is API.ContextScript contextScript)
				return new ContextScript(contextScript);
			if (obj is API.Context context)
				return new Context(context);
			if (obj is API.VariableStatic variableStatic)
				return new VariableStatic(variableStatic);
			if (obj is API.VariableDynamic variableDynamic)
				return new VariableDynamic(variableDynamic);
			if (obj is API.Variable variable)
				return new Variable(variable);
			if (obj is API.Zone zone)
				return new Zone(zone);
			if (obj is API.ZoneDomain zoneDomain)
				return new ZoneDomain(zoneDomain);
			if (obj is API.Task task)
				return new Task(task);
			if (obj is API.TeamPermission teamPermission)
				return new TeamPermission(teamPermission);
			if (obj is API.Team team)
				return new Team(team);
			if (obj is API.Device device)
				return new Device(device);
			if (obj is API.DeviceCollectionStatic deviceCollectionStatic)
				return new DeviceCollectionStatic(deviceCollectionStatic);
			if (obj is API.DeviceCollectionDynamic deviceCollectionDynamic)
				return new DeviceCollectionDynamic(deviceCollectionDynamic);
			if (obj is API.DeviceCollection deviceCollection)
				return new DeviceCollection(deviceCollection);
			if (obj is API.DeviceRegistrationCertificateEnrollment deviceRegistrationCertificateEnrollment)
				return new DeviceRegistrationCertificateEnrollment(deviceRegistrationCertificateEnrollment);
			if (obj is API.DeviceRegistrationCertificate deviceRegistrationCertificate)
				return new DeviceRegistrationCertificate(deviceRegistrationCertificate);
			if (obj is API.DeviceRegistration deviceRegistration)
				return new DeviceRegistration(deviceRegistration);
			if (obj is API.CredentialStatic credentialStatic)
				return new CredentialStatic(credentialStatic);
			if (obj is API.CredentialTemplate credentialTemplate)
				return new CredentialTemplate(credentialTemplate);
			if (obj is API.Credential credential)
				return new Credential(credential);
			if (obj is API.AccessPolicyRole accessPolicyRole)
				return new AccessPolicyRole(accessPolicyRole);
			if (obj is API.AccessPolicyScript accessPolicyScript)
				return new AccessPolicyScript(accessPolicyScript);
			if (obj is API.AccessPolicy accessPolicy)
				return new AccessPolicy(accessPolicy);
			if (obj is API.ServerPrimary serverPrimary)
				return new ServerPrimary(serverPrimary);
			if (obj is API.ServerSatellite serverSatellite)
				return new ServerSatellite(serverSatellite);
			if (obj is API.Server server)
				return new Server(server);
			if (obj is API.MailServer mailServer)
				return new MailServer(mailServer);
			if (obj is API.Setting setting)
				return new Setting(setting);
			if (obj is API.EntityPermission entityPermission)
				return new Permission(entityPermission);
			if (obj is API.ScheduledTask scheduledTask)
				return new ScheduledTask(scheduledTask);
			if (obj is API.ConditionSet conditionSet)
				return new ConditionSet(conditionSet);
			if (obj is API.ConnectorPull connectorPull)
				return new ConnectorPull(connectorPull);
			if (obj is API.ConnectorPush connectorPush)
				return new ConnectorPush(connectorPush);
			if (obj is API.Connector connector)
				return new Connector(connector);
			if (obj is API.Deployment deployment)
				return new Deployment(deployment);
			if (obj is API.DeploymentAction deploymentAction)
				return new DeploymentAction(deploymentAction);
			if (obj is API.DeploymentAssignment deploymentAssignment)
				return new DeploymentAssignment(deploymentAssignment);
			if (obj is API.Resource resource)
				return new Resource(resource);
			if (obj is API.Agent agent)
				return new Agent(agent);
			if (obj is API.EntityRef entityref)
				return new EntityRef(entityref);
			if (obj is API.Certificate certificate)
				return new Certificate(certificate);
			if (obj is API.Event apiEvent)
				return new Event(apiEvent);
			if (obj is API.EventCollectorDatabase eventCollectorDatabase)
				return new EventCollectorDatabase(eventCollectorDatabase);
			if (obj is API.EventCollectorSplunk eventCollectorSplunk)
				return new EventCollectorSplunk(eventCollectorSplunk);
			if (obj is API.EventCollectorMicrosoftSentinel eventCollectorMicrosoftSentinel)
				return new EventCollectorMicrosoftSentinel(eventCollectorMicrosoftSentinel);
			// This sits after the Splunk and Sentinel tests because those API objects are accepted
			// by the EventCollector wrapper's constructor and so would also match here. Moving it
			// up would return a plain EventCollector and lose the Uri, token and key fields.
			if (obj is API.EventCollector eventCollector)
				return new EventCollector(eventCollector);
			if (obj is API.UserCollectionDynamic userCollectionDynamic)
				return new UserCollectionDynamic(userCollectionDynamic);
			if (obj is API.UserCollectionStatic userCollectionStatic)
				return new UserCollectionStatic(userCollectionStatic);
			if (obj is API.UserCollection userCollection)
				return new UserCollection(userCollection);
			if (obj is API.IdentitySourceAzureAD idsources_AzureAD)
				return new IdentitySourceAzureAD(idsources_AzureAD);
			if (obj is API.IdentitySourceLdap idsources_Ldap)
				return new IdentitySourceLdap(idsources_Ldap);
			if (obj is API.IdentitySourceLocal idsources_Local)
				return new IdentitySourceLocal(idsources_Local);
			if (obj is API.IdentitySource idsources_IdentitySource)
				return new IdentitySource(idsources_IdentitySource);
			if (obj is API.IdentitySourceLdapServer idsources_LdapServer)
				return new IdentitySourceLdapServer(idsources_LdapServer);
			if (obj is API.IdentitySourceLdapContext idsources_LdapContext)
				return new IdentitySourceLdapContext(idsources_LdapContext);
			if (obj is API.IdentitySourceLdapOAuth2Config idsources_LdapOAuth2)
				return new IdentitySourceLdapOAuth2Config(idsources_LdapOAuth2);
			if (obj is API.IdentitySourceAzureADOAuth2Config idsources_AzureADOAuth2)
				return new IdentitySourceAzureADOAuth2Config(idsources_AzureADOAuth2);
			if (obj is API.AuthenticatorRadius auth_Radius)
				return new AuthenticatorRadius(auth_Radius);
			if (obj is API.Authenticator auth_Authenticator)
				return new Authenticator(auth_Authenticator);
			if (obj is API.IdentitySourceAuthenticator auth_IdentitySource)
				return new IdentitySourceAuthenticator(auth_IdentitySource);
			if (obj is API.AuthenticatorRadiusServer auth_RadiusServer)
				return new AuthenticatorRadiusServer(auth_RadiusServer);
			// Anything still unmatched goes to Identity.GetType, which wraps users, groups,
			// identities and identity references and returns anything else unchanged. A null obj
			// fails every is test above and comes back as null from there.
			return Types.Identity.GetType(obj);
		}
	}
}
