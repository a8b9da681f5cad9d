/*
 * Entry point to the v3 API. One RestClient is shared by every collection wrapper; each wrapper is
 * built once in the constructor against the empty root path and handed back unchanged by its
 * property. The Uri-based constructors first create an ApiClient at '/service/api/v3/' on the
 * given zone, then chain to the main constructor, so all wrappers resolve against that base.
 * Authenticate passes straight through to the client.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Net;

	public class ServiceRoot
	{
		/// <summary>
		/// Shared by all wrappers; it is also kept here for System and Authenticate.
		/// </summary>
		private readonly RestClient client;
		/// <summary>
		/// Unlike the cached wrappers, each read issues a new Get on the root path and returns a
		/// fresh System, so keep the result instead of re-reading the property in a loop.
		/// </summary>
		public System System
		{
			get
			{
				return client.Get<System>(path);
			}
		}
		/// <summary>
		/// From here on each property returns the instance built in the constructor; the fields are
		/// readonly, so the same wrapper object comes back for the whole life of this ServiceRoot.
		/// </summary>
		private readonly Packages packages;
		public Packages Packages
		{
			get
			{
				return packages;
			}
		}
		private readonly Tags tags;
		public Tags Tags
		{
			get
			{
				return tags;
			}
		}
		private readonly Contacts contacts;
		public Contacts Contacts
		{
			get
			{
				return contacts;
			}
		}
		private readonly Contents contents;
		public Contents Contents
		{
			get
			{
				return contents;
			}
		}
		private readonly Users users;
		public Users Users
		{
			get
			{
				return users;
			}
		}
		private readonly UserCollections userCollections;
		public UserCollections UserCollections
		{
			get
			{
				return userCollections;
			}
		}
		private readonly Groups groups;
		public Groups Groups
		{
			get
			{
				return groups;
			}
		}
		private readonly Connectors connectors;
		public Connectors Connectors
		{
			get
			{
				return connectors;
			}
		}
		private readonly IdentitySources identitySources;
		public IdentitySources IdentitySources
		{
			get
			{
				return identitySources;
			}
		}
		private readonly Certificates certificates;
		public Certificates Certificates
		{
			get
			{
				return certificates;
			}
		}
		private readonly AccessPolicies accessPolicies;
		public AccessPolicies AccessPolicies
		{
			get
			{
				return accessPolicies;
			}
		}
		private readonly MailServers mailServers;
		public MailServers MailServers
		{
			get
			{
				return mailServers;
			}
		}
		private readonly Variables variables;
		public Variables Variables
		{
			get
			{
				return variables;
			}
		}
		private readonly Contexts contexts;
		public Contexts Contexts
		{
			get
			{
				return contexts;
			}
		}
		private readonly Devices devices;
		public Devices Devices
		{
			get
			{
				return devices;
			}
		}
		private readonly DeviceCollections deviceCollections;
		public DeviceCollections DeviceCollections
		{
			get
			{
				return deviceCollections;
			}
		}
		private readonly DeviceRegistrations deviceRegistrations;
		public DeviceRegistrations DeviceRegistrations
		{
			get
			{
				return deviceRegistrations;
			}
		}
		private readonly Views views;
		public Views Views
		{
			get
			{
				return views;
			}
		}
		private readonly Teams teams;
		public Teams Teams
		{
			get
			{
				return teams;
			}
		}
		private readonly Agents agents;
		public Agents Agents
		{
			get
			{
				return agents;
			}
		}
		private readonly Credentials credentials;
		public Credentials Credentials
		{
			get
			{
				return credentials;
			}
		}
		private readonly Licenses licenses;
		public Licenses Licenses
		{
			get
			{
				return licenses;
			}
		}
		private readonly Tasks tasks;
		public Tasks Tasks
		{
			get
			{
				return tasks;
			}
		}
		private readonly Themes themes;
		public Themes Themes
		{
			get
			{
				return themes;
			}
		}
		private readonly Identities identities;
		public Identities Identities
		{
			get
			{
				return identities;
			}
		}
		/// <summary>
		/// Root events use EventKind.Events, whereas Server and Tag expose EventKind.Auditing under
		/// their own paths.
		/// </summary>
		private readonly Events events;
		public Events Events
		{
			get
			{
				return events;
			}
		}
		private readonly EntityPermissions permissions;
		public EntityPermissions Permissions
		{
			get
			{
				return permissions;
			}
		}
		private readonly Settings settings;
		public Settings Settings
		{
			get
			{
				return settings;
			}
		}
		private readonly Deployments deployments;
		public Deployments Deployments
		{
			get
			{
				return deployments;
			}
		}
		private readonly ScheduledTasks scheduledTasks;
		public ScheduledTasks ScheduledTasks
		{
			get
			{
				return scheduledTasks;
			}
		}
		private readonly Authenticators authenticators;
		public Authenticators Authenticators
		{
			get
			{
				return authenticators;
			}
		}
		private readonly Servers servers;
		public Servers Servers
		{
			get
			{
				return servers;
			}
		}
		private readonly ConditionSets conditionSets;
		public ConditionSets ConditionSets
		{
			get
			{
				return conditionSets;
			}
		}

		private readonly Categories categories;
		public Categories Categories
		{
			get
			{
				return categories;
			}
		}

		private readonly EventCollectors eventCollectors;
		public EventCollectors EventCollectors
		{
			get
			{
				return eventCollectors;
			}
		}

		/// <summary>
		/// Unlike the rest, this wrapper also gets an explicit '/authenticators/identitysources'
		/// segment at construction.
		/// </summary>
		private readonly AuthenticatorIdentitySources authenticatorIdentitySources;
		public AuthenticatorIdentitySources AuthenticatorIdentitySources
		{
			get
			{
				return authenticatorIdentitySources;
			}
		}
		/// <summary>
		/// Declared after the properties, but as a field initializer it is already "" when the
		/// constructor body runs, so every wrapper is rooted at the client's base. For example,
		/// Servers becomes '/servers' and ScheduledTasks becomes '/scheduledtasks'.
		/// </summary>
		private readonly String path = "";
		public ServiceRoot(RestClient client)
		{
			// Each wrapper receives client and path directly, so the order of these assignments
			// does not change any wrapper's URL.
			this.client = client;
			packages = new Packages(client, path);
			tags = new Tags(client, path);
			contacts = new Contacts(client, path);
			contents = new Contents(client, path);
			users = new Users(client, path);
			userCollections = new UserCollections(client, path);
			groups = new Groups(client, path);
			connectors = new Connectors(client, path);
			identitySources = new IdentitySources(client, path);
			certificates = new Certificates(client, path);
			accessPolicies = new AccessPolicies(client, path);
			mailServers = new MailServers(client, path);
			variables = new Variables(client, path);
			contexts = new Contexts(client, path);
			devices = new Devices(client, path);
			deviceCollections = new DeviceCollections(client, path);
			deviceRegistrations = new DeviceRegistrations(client, path);
			views = new Views(client, path);
			teams = new Teams(client, path);
			agents = new Agents(client, path);
			credentials = new Credentials(client, path);
			licenses = new Licenses(client, path);
			// The root Tasks wrapper gets "", whereas ServerPrimary passes its own path with
			// '/tasks' already appended.
			tasks = new Tasks(client, path);
			themes = new Themes(client, path);
			identities = new Identities(client, path);
			events = new Events(client, path, EventKind.Events);
			permissions = new EntityPermissions(client, path);
			settings = new Settings(client, path);
			deployments = new Deployments(client, path);
			scheduledTasks = new ScheduledTasks(client, path);
			authenticators = new Authenticators(client, path);
			servers = new Servers(client, path);
			conditionSets = new ConditionSets(client, path);
			categories = new Categories(client, path);
			eventCollectors = new EventCollectors(client, path);
			authenticatorIdentitySources = new AuthenticatorIdentitySources(client, path, "/authenticators/identitysources");
		}
		/// <summary>
		/// Resolving the absolute path '/service/api/v3/' against zone replaces the zone's own
		/// path, so only its scheme, host and port are kept, followed by '/service/api/v3/'.
		/// </summary>
		public ServiceRoot(Uri zone, NetworkCredential credential)
			:
			this(new Galdezo.API.Server.V3.ApiClient(new Uri(zone, "/service/api/v3/"), credential))
		{
		}
		/// <summary>
		/// Uses the same base address as the credential overload; here the ApiClient takes the user
		/// name and password as plain strings.
		/// </summary>
		public ServiceRoot(Uri zone, String username, String password)
			:
			this(new Galdezo.API.Server.V3.ApiClient(new Uri(zone, "/service/api/v3/"), username, password))
		{
		}
		/// <summary>
		/// Delegates to the shared client; because every wrapper holds that same instance, any
		/// state it keeps after authenticating applies to all of them.
		/// </summary>
		public void Authenticate()
		{
			this.client.Authenticate();
		}
	}
}
