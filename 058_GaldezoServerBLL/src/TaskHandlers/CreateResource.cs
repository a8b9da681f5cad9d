/*
 * Queues and runs a task that installs a connector resource as a package. Create places the task
 * in the connector's zone and stores its arguments as Input, which Execute later reads back from
 * the task's settings. Execute resolves the zone, the pull connector and the resource, and builds
 * a ConnectorPackageContext from the input. It then lets the connector produce the package,
 * applies the given entitlements, and completes with the package ID as Output. Progress is counted
 * on a 100-unit Progress object whose changes are forwarded to Update.
 */
using System;
using System.Collections.Generic;

using Galdezo.Json;

using Galdezo.Common;
using Galdezo.DAL;

using Galdezo.Server.DAL;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class CreateResource : Task
	{
		#region Classes

		/// <summary>
		/// Arguments stored with the task; only members marked JsonProperty take part in
		/// serialization, and connector and resource are marked required.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class Input
		{
			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			internal Guid? package;
			[JsonProperty(Required = true)]
			internal Guid connector;
			[JsonProperty(Required = true)]
			internal String resource;
			[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
			internal string name;

			[JsonProperty]
			internal bool update = false;
			[JsonProperty]
			internal ConnectorPackageType type;
			[JsonProperty]
			internal bool ignoreMissingDependencies = false;
			[JsonProperty]
			internal PackageEntitlementStage stage = PackageEntitlementStage.Production;
			[JsonProperty]
			internal PackageEntitlementStage publish = PackageEntitlementStage.Production;

			[JsonProperty]
			internal Galdezo.Server.Connector.Setting[] settings;
			[JsonProperty]
			internal Entitlement[] entitlements;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class Output
		{
			[JsonProperty]
			internal Guid package;
		}

		#endregion

		#region Constructors

		public CreateResource(DAL.Task data) : base(data)
		{
		}

		#endregion

		#region Methods

		internal static CreateResource Create(
			EnvironmentContext context, Resource Resource, string Name, bool Update, ConnectorPackageType Type, PackageEntitlementStage Stage, PackageEntitlementStage Publish, Entitlement[] Entitlements, Galdezo.Server.Connector.Setting[] Settings, Guid? Package, bool IgnoreMissingDependencies
		)
		{
			// The resource's parent is expected to be a Connector whose parent is a Zone; the task
			// is created in that zone and titled with Name or, when Name is null, with the
			// resource's name.
			var _connector = Resource.Parent as Connector;
			return (_connector.Parent as Zone).Tasks.Create<CreateResource>(context,
				"Install on connector: " + (Name ?? Resource.Name),
				new Input { connector = _connector.ID, resource = Resource.ID, name = Name, update = Update, type = Type, stage = Stage, publish = Publish, entitlements = Entitlements, settings = Settings, package = Package, ignoreMissingDependencies = IgnoreMissingDependencies
				});
		}

		/// <summary>
		/// Executes the task.
		/// </summary>
		protected override void Execute()
		{
			// The steps add 2, 3, 5 and 2 units and the package build gets an 85-unit span, 97 of
			// the 100 units in all; each change reaches Update as a whole percentage.
			var _progress = new Progress(100);
			_progress.ProgressChanged += (c, e) => Update((int)(c as Progress).Percentage);

			// All lookups and the package build run inside one CacheScope, which ends when Execute
			// returns or throws.
			using (new CacheScope())
			{
				// Settings holds the Input that Create stored with the task.
				var _input = JsonSerializer.FromString<Input>(data.Settings);

				_progress.Increase(2);

				var _zone = Find<Zone>() ?? throw new InvalidOperationException("could not lookup zone");
				// Only a ConnectorPull qualifies, so a connector of any other type fails the same
				// way as a missing one.
				var _connector = _zone.Connectors.Get(_input.connector, Cache.CacheBehavior.Default, Cache.CacheAccess.Default) as ConnectorPull
					?? throw new InvalidOperationException("could not lookup connector");

				if (!_connector.Enabled)
					throw new InvalidOperationException("connector must be enabled");

				_progress.Increase(3);

				var _connectorResource = _connector.Resources.Get(_input.resource, Cache.CacheBehavior.Default, Cache.CacheAccess.Default)
					?? throw new InvalidOperationException("could not lookup connector resource");

				_progress.Increase(5);

				// The package is stored as an update or as a new package according to the update
				// flag. Media are synchronized when type is Managed, or when it is Default and the
				// connector's own package type is Managed: Default on a Managed connector gives
				// Synchronize, Default on any other gives Clear. With ignoreMissingDependencies
				// set, failures remove instead of abort.
				var _context = new ConnectorPackageContext(new ConnectorContext(_connector), _progress.Span(85))
				{
					Connector = _connectorResource.Data,
					DestinationStage = _input.publish,
					Settings = _input.settings,
					StorePackageStage = _input.update ? StorePackageStage.Update : StorePackageStage.Create,
					StoreMediaStage = _input.type == ConnectorPackageType.Managed || (_input.type == ConnectorPackageType.Default && _connector.PackageType == ConnectorPackageType.Managed)
						? StoreMediaStage.Synchronize
						: StoreMediaStage.Clear,
					FailureBehavior = _input.ignoreMissingDependencies ? FailureBehavior.Remove : FailureBehavior.Abort,
				};
				
				// The connector's sync profile is loaded into the context before any package is
				// attached or built.
				_context.InitializeSyncProfile(_connector.SyncProfile.List(Cache.CacheBehavior.Valid, Cache.CacheAccess.Read));
				// When an existing package ID is given, that package is loaded read-write into the
				// context, so GetPackage receives it; the result of GetPackage then replaces
				// Context.Package.
				if (_input.package != null)
				{
					_context.Package = _zone.Packages.Get(_input.package.Value, Cache.CacheBehavior.Valid, Cache.CacheAccess.ReadWrite);
				}

				var _package = _context.Package = _connector.GetPackage(_context, _input.name);
			
				_progress.Increase(2);

				// Entitlements are set only after the package exists; a null array leaves its
				// entitlements untouched.
				if (_input.entitlements != null)
				{
					foreach (var _entitlement in _input.entitlements)
					{
						_package.Entitlements.Set(new PackageEntitlement(_entitlement));
					}
				}

				Completed(new Output { package = _package.ID });
			}
		}

		#endregion
	}
}
