/*
 * Represents the single system-wide root entity in the business layer, wrapping the data-layer
 * system record. The constructor builds every system-wide collection (servers, zones, settings,
 * permissions, tasks, policies, templates, contents, tags), each bound to the record's ID. Two
 * shared JSON contracts are exposed for serialization. Authorization refuses the "writeHome"
 * action outright and passes every other action to the base entity. Effective policies begin with
 * a built-in "Everything" policy script, followed by the permissions' own effective policies.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class System : Entity<Guid, DAL.System>, IEntity, IEntityName
	{
		/// <summary>
		/// Shared contract: constructors are always called, dictionaries become objects, enums
		/// become strings, names are camel-cased and dates use ISO 8601.
		/// </summary>
		private static readonly JsonObjectContract contract = new JsonObjectContract
		{
			CallConstructor = CallConstructor.Always,
			DictionaryFormat = DictionaryFormat.Object,
			EnumFormat = EnumFormat.String,
			NameConversion = JsonNameConverter.StrictCamelBack,
			DateTimeFormat = DateTimeFormat.Iso8601
		};

		/// <summary>
		/// Same settings as the plain contract, plus exact matching of derived types.
		/// </summary>
		private static readonly JsonObjectContract contractDerivedTypes = new JsonObjectContract
		{
			CallConstructor = CallConstructor.Always,
			DictionaryFormat = DictionaryFormat.Object,
			EnumFormat = EnumFormat.String,
			NameConversion = JsonNameConverter.StrictCamelBack,
			DateTimeFormat = DateTimeFormat.Iso8601,
			DerivedTypes = DerivedTypes.ExactMatch
		};

		/// <summary>
		/// Built-in policy created once per instance in the constructor and always yielded first by
		/// Effective.
		/// </summary>
		private readonly Policy definition;

		private Servers servers;
		private Zones zones;
		private EntityPermissions permissions;
		private Settings settings;
		private Policies policies;
		private Tasks tasks;
		private ScheduledTasks scheduledTasks;
		private SystemUpdates systemUpdates;
		private MailTemplates mailTemplates;
		private ProtectionClient protection;
		private Tokens tokens;
		private Tags tags;
		private Contents contents;

		#region Properties

		protected internal override AuthorizationType Authorization
		{
			// Authorization is resolved against the entity itself.
			get { return AuthorizationType.Self; }
		}

		public static JsonObjectContract Contract
		{
			get { return contract; }
		}

		public static JsonObjectContract ContractDerivedTypes
		{
			get { return contractDerivedTypes; }
		}

		/// <summary>The separator between an identity source's name and an identity's id in the source ("Name@id").</summary>
		public const string Separator = "@";

		public override IEntity Parent
		{
			// The system is the root of the entity tree, so it has no parent.
			get { return null; }
		}

		/// <summary>
		/// Explicit implementation, so this fixed name is only reachable through an IEntityName
		/// reference.
		/// </summary>
		string IEntityName.Name
		{
			get { return "System"; }
		}

		#endregion

		#region REST Properties

		[RestProperty]
		public Servers Servers
		{
			get { return servers; }
			private set { servers = value; }
		}

		[RestProperty]
		public Zones Zones
		{
			get { return zones; }
			private set { zones = value; }
		}

		[RestProperty]
		public EntityPermissions Permissions
		{
			get { return permissions; }
			private set { permissions = value; }
		}

		[RestProperty]
		public Settings Settings
		{
			get { return settings; }
			private set { settings = value; }
		}

		[RestProperty]
		public Policies Policies
		{
			get { return policies; }
			private set { policies = value; }
		}

		[RestProperty]
		public Tasks Tasks
		{
			get { return tasks; }
			private set { tasks = value; }
		}

		[RestProperty]
		public ScheduledTasks ScheduledTasks
		{
			get { return scheduledTasks; }
			private set { scheduledTasks = value; }
		}

		[RestProperty]
		public SystemUpdates SystemUpdates
		{
			get { return systemUpdates; }
			private set { systemUpdates = value; }
		}

		[RestProperty]
		public MailTemplates MailTemplates
		{
			get { return mailTemplates; }
			private set { mailTemplates = value; }
		}

		internal ProtectionClient Protection
		{
			get { return protection; }
			private set { protection = value; }
		}

		public Tokens Tokens
		{
			get { return tokens; }
			private set { tokens = value; }
		}

		[RestProperty]
		public Tags Tags
		{
			get { return tags; }
			private set { tags = value; }
		}

		[RestProperty]
		public Contents Contents
		{
			get { return contents; }
			private set { contents = value; }
		}
	
		#endregion

		#region Constructor

		internal System(DAL.System entity) : base(entity)
		{
			// The built-in policy uses an empty ID, is parented to the system record, and carries
			// a fixed filter script.
			definition = new PolicyScript(new DAL.Policy(Guid.Empty)
			{
				Name = "Everything",
				Parent = entity.ID,
				Type = 0,
				Builtin = true,
				Filter = "INHERIT(0, 1);"
			});
			Servers = Servers.Instance(new Guid[] { entity.ID });
			Zones = new Zones(entity.ID);
			Settings = Settings.Instance(new Guid[] { entity.ID }, SettingPlacement.System);
			Permissions = EntityPermissions.Get(new Guid[] { entity.ID });
			// Must come before the Tokens line, because Tokens receives this protection client.
			Protection = new ProtectionClient(entity.Secret);
			Tokens = new Tokens(EntityType.System, entity.ID, Protection);
			Tasks = Tasks.Create(new Guid[] { entity.ID });
			Policies = Policies.Get(new Guid[] { entity.ID });
			ScheduledTasks = ScheduledTasks.Instance(entity.ID);
			SystemUpdates = SystemUpdates.GetInstance(new Guid[] { entity.ID });
			MailTemplates = MailTemplates.Instance(entity.ID);
			Contents = Contents.Instance(entity.ID);
			Tags = Tags.Get(entity.ID);
		}

		#endregion

		#region Protected members

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// The check is case-sensitive, so only the exact string "writeHome" is refused; a null
			// action would throw here.
			if (action.Equals("writeHome"))
				return false;

			return base.IsAuthorized(environment, action);
		}

		#endregion

		#region Static methods

		internal static System GetByID(EnvironmentContext context, Guid entity, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Only the system held by Database can be found; any other ID returns null, and the
			// context and cache arguments are not consulted.
			if (Database.System.ID.Equals(entity))
				return Database.System;
			return null;
		}

		#endregion

		#region Policy

		protected internal override IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior)
		{
			// Because this is an iterator, Permissions.Effective runs only if the caller
			// enumerates past this first policy.
			yield return definition;

			foreach (var v in Permissions.Effective(context, behavior))
				yield return v;
		}

		#endregion
	}
}
