
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL {
	/// <summary>
	///   A synchronized property of a synchronization profile.
	/// </summary>
	internal class SynchronizationProfileProperty {

		/// <summary>
		///   Indicates where the value of the property is taken from.
		/// </summary>
		public ConnectorSyncProfilePropertyType Type { get; set; }

		/// <summary>
		///   Fixed value of the property.
		/// </summary>
		public Object Value { get; set; }

		/// <summary>
		///   Instantiates an instance of <see cref="SynchronizationProfileProperty"/> from a <see cref="ConnectorSyncProfileSetting"/>.
		/// </summary>
		/// <param name="setting">Setting to create new instance from.</param>
		internal SynchronizationProfileProperty(ConnectorSyncProfileSetting setting) {
			Type = setting.Type;
			Value = setting.Value;
		}
	}

	/// <summary>
	///   Describes the Context of <see cref="Connector"/> operations.
	/// </summary>
	public class ConnectorPackageContext : ConnectorContext {

		/// <summary>
		///   The <see cref="Connector"/>.
		/// </summary>
		internal Galdezo.Server.Connector.Resource Connector { get; set; }

		/// <summary>
		///   The stage that the <see cref="Package"/> destination entitlement is assigned.
		/// </summary>
		internal PackageEntitlementStage DestinationStage { get; set; } = PackageEntitlementStage.Development;

		/// <summary>
		///   The snapshot option used during synchronization.
		/// </summary>
		internal SnapshotOption Option { get; set; } = SnapshotOption.Previous;

		/// <summary>
		///   The snapshot strategy used during synchronization.
		/// </summary>
		internal SnapshotStrategy Strategy { get; set; }

		/// <summary>
		///   Indicates if the <see cref="Package"/> was pulled.
		/// </summary>
		internal bool Pulled { get; set; } = true;

		/// <summary>
		///   The <see cref="Package"/> being synchronized from.
		/// </summary>
		internal Package Package { get; set; }

		/// <summary>
		///   Groups that the source identity is a part of.
		/// </summary>
		internal string[] Groups { get; set; }

		/// <summary>
		///   How the connector syncs.
		/// </summary>
		internal ConnectorCatalogSync Sync { get; set; } = ConnectorCatalogSync.Full;

		/// <summary>
		///   Settings used during the execution of <see cref="BLL.Connector"/>.
		/// </summary>
		internal Galdezo.Server.Connector.Setting[] Settings { get; set; }

		/// <summary>
		///   A collection of the target properties for the sync profile.
		/// </summary>
		internal Dictionary<String, SynchronizationProfileProperty> SyncProfile { get; } = new Dictionary<String, SynchronizationProfileProperty>();

		/// <summary>
		///   Whether the media settings and the link to the connector are stored on the <see cref="Package"/>.
		/// </summary>
		internal StoreMediaStage StoreMediaStage { get; set; }

		/// <summary>
		///   Whether a <see cref="Package"/> of the same name is updated, and which snapshot the new one builds on.
		/// </summary>
		internal StorePackageStage StorePackageStage { get; set; }

		/// <summary>
		///   What happens to an action or filter whose referenced entity cannot be resolved.
		/// </summary>
		internal FailureBehavior FailureBehavior { get; set; }

		/// <summary>
		///   Indicates if the name of an existing <see cref="Package"/> is merged from the resource.
		/// </summary>
		internal bool KeepName { get; set; }

		/// <summary>
		///   Recipients of the mails about the synchronization of the <see cref="Package"/>.
		/// </summary>
		internal string[] Recipients { get; set; }

		/// <summary>
		///   The address of the server, as the mails name it.
		/// </summary>
		internal string Server => Zone?.VirtualHost;

		/// <summary>
		///   The satellite that runs the connector, if any.
		/// </summary>
		internal ServerSatellite Satellite => Zone?.Connectors.Get(ConnectorID)?.Target as ServerSatellite;

		/// <summary>
		///   The stage that the <see cref="Package"/> is published to.
		/// </summary>
		internal PackageEntitlementStage Entitlement => DestinationStage;

		/// <summary>
		///   Indicates if settings were chosen for the resource.
		/// </summary>
		internal bool Resolved => Settings?.Length > 0;

		/// <summary>
		///   Instantiates an instance of <see cref="ConnectorPackageContext"/> from an existing instance of <see cref="ConnectorContext"/>.
		/// </summary>
		/// <param name="context">Context to create new instance from.</param>
		public ConnectorPackageContext(ConnectorContext context) : this(context, context.Progress.Span()) { }

		/// <summary>
		///   Instantiates an instance of <see cref="ConnectorPackageContext"/> from an existing instance of <see cref="ConnectorContext"/>.
		/// </summary>
		/// <param name="context">Context to create new instance from.</param>
		/// <param name="progress">Progress of the execution.</param>
		public ConnectorPackageContext(ConnectorContext context, Galdezo.Common.Progress progress) : base(context, progress) { }

		/// <summary>
		///   Instantiates an instance of <see cref="ConnectorPackageContext"/> from a <see cref="Connector"/> instance.
		/// </summary>
		/// <param name="connector"><see cref="Connector"/> to create new instance from.</param>
		public ConnectorPackageContext(Connector connector) : base(connector) { }

		/// <summary>
		///   Indicates the <see cref="ConnectorSyncProfilePropertyType"/> of the specified profile.
		/// </summary>
		/// <param name="name">Key of setting.</param>
		/// <returns><see cref="ConnectorSyncProfilePropertyType"/> of the specified profile.</returns>
		internal ConnectorSyncProfilePropertyType Property(String name) {
			if(!SyncProfile.TryGetValue(name, out var value)) return ConnectorSyncProfilePropertyType.Target;
			switch(value.Type) {
				case ConnectorSyncProfilePropertyType.Fixed: return ConnectorSyncProfilePropertyType.Fixed;
				case ConnectorSyncProfilePropertyType.Source: return ConnectorSyncProfilePropertyType.Source;
				case ConnectorSyncProfilePropertyType.Target: if(Strategy == default(SnapshotStrategy)) return ConnectorSyncProfilePropertyType.Source; break;
			}
			return ConnectorSyncProfilePropertyType.Target;
		}

		/// <summary>
		///   Gets a value for the specified profile.
		/// </summary>
		/// <typeparam name="TValue">Type of value.</typeparam>
		/// <param name="name">Key of setting.</param>
		/// <param name="target">Value when the the target setting.</param>
		/// <param name="source">Value when the source setting.</param>
		/// <returns>Value of the specified setting.</returns>
		internal TValue Value<TValue>(String name, TValue target, TValue source) {
			if(!SyncProfile.TryGetValue(name, out var value)) return target;
			switch(value.Type) {
				case ConnectorSyncProfilePropertyType.Fixed: return (TValue)Convert.ChangeType(value.Value, typeof(TValue));
				case ConnectorSyncProfilePropertyType.Source: return source;
				case ConnectorSyncProfilePropertyType.Target: if(Strategy == default(SnapshotStrategy)) return source; break;
			}
			return target;
		}

		/// <summary>
		///   Indicates if the specified property of the <see cref="Package"/> is taken from the resource; one that the profile does not name is.
		/// </summary>
		/// <param name="name">Key of setting.</param>
		/// <returns><see cref="MergeBehavior"/> of the specified property.</returns>
		internal MergeBehavior GetMergeBehavior(String name) =>
			!SyncProfile.ContainsKey(name) || Property(name) == ConnectorSyncProfilePropertyType.Source ? MergeBehavior.Synchronize : MergeBehavior.Keep;

		/// <summary>
		///   Gets the value of the specified property of the <see cref="Package"/>: the resource's, unless the profile names the property.
		/// </summary>
		/// <typeparam name="TValue">Type of value.</typeparam>
		/// <param name="name">Key of setting.</param>
		/// <param name="target">Value of the package.</param>
		/// <param name="source">Value of the resource.</param>
		/// <returns>Value of the specified property.</returns>
		internal TValue Merge<TValue>(String name, TValue target, TValue source) => SyncProfile.ContainsKey(name) ? Value(name, target, source) : source;

		/// <summary>
		///   Fills in the synchronizaed attributes with the sources values.
		/// </summary>
		/// <param name="settings">Synchronization settings that indicate the behavior of the synchronization process.</param>
		internal void InitializeSyncProfile(IEnumerable<ConnectorSyncProfileSetting> settings) {
			foreach(var setting in settings)
				SyncProfile[setting.ID] = new SynchronizationProfileProperty(setting);
		}
	}
}

namespace Galdezo.Server.BLL {
	/// <summary>
	///   Whether a synchronization takes a property of a package from the resource.
	/// </summary>
	internal enum MergeBehavior {
		/// <summary>The property is taken from the resource.</summary>
		Synchronize,
		/// <summary>The property keeps the package's value, or the profile's fixed one.</summary>
		Keep
	}

	/// <summary>
	///   Whether a synchronization stores the media settings and the connector link of a package.
	/// </summary>
	internal enum StoreMediaStage {
		/// <summary>The settings and the link are stored.</summary>
		Synchronize,
		/// <summary>The settings stored on the package are used once, then dropped.</summary>
		Restore,
		/// <summary>Nothing is stored: the package is not managed by the connector.</summary>
		Clear
	}

	/// <summary>
	///   How a synchronization stores a package.
	/// </summary>
	internal enum StorePackageStage {
		/// <summary>A new package is created; one of the same name is an error.</summary>
		Create,
		/// <summary>A package of the same name is updated; the new snapshot builds on the development one.</summary>
		Update,
		/// <summary>Only the package is updated; no snapshot is created.</summary>
		Clean
	}

	/// <summary>
	///   What happens to an action or filter whose referenced entity cannot be resolved.
	/// </summary>
	internal enum FailureBehavior {
		/// <summary>The synchronization fails.</summary>
		Abort,
		/// <summary>An action or filter that refers to a missing package is left out; other references fail.</summary>
		Remove
	}
}
