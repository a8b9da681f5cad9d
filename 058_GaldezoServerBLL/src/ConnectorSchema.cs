using Galdezo.Json;
using Galdezo.Server.Connector;
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL
{
	/* ENTITLEMENTS */
	#region [ Entitlements ]

	#region Entitlement Content (Static | Transform)

	/// <summary>
	///	Content configuration of an entitlement inted for a <see cref="Connector"/> whose <see cref="Connector.SyncType"/> is <see cref="ConnectorSyncType.Static"/>.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorEntitlementStatic
	{

		/// <summary>
		///	Name of entitlement.
		///	<remarks>
		///		Example: SQL - Apps - Launcher - Categorized/Report Generator - Approve-Deny
		///	</remarks>
		/// </summary>
		[RestProperty(Required = true, Nullable = false)]
		public String Name { get; set; }

		/// <summary>
		///	Identity of entitlement.
		///	<remarks>
		///		Example: ConnectorGUID://CN=launcher.premium.categorized.test.apply.approver,OU=Approvals,OU=ConnectorName,OU=Connector,OU=Galdezo,DC=test,DC=domain,DC=ca
		///	</remarks>
		/// </summary>
		[RestProperty(Required = true, Nullable = false)]
		public String Identity { get; set; }

		/// <summary>
		///	Publish of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty]
		public PackageEntitlementPublish Publish { get; set; }

		/// <summary>
		///	Stage of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty]
		public PackageEntitlementStage Stage { get; set; }

		/// <summary>
		///	Event configuration of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty(Nullable = false)]
		public PackageEntitlementEvent[] Events { get; set; } = new PackageEntitlementEvent[0];

		/// <summary>
		///	Icons of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty(Nullable = false)]
		public PackageEntitlementIcons Icons { get; set; } = new PackageEntitlementIcons();

		/// <summary>
		///	Indicates if the entitlement is an approver entitlement.
		/// </summary>
		[RestProperty]
		public Boolean Approver { get; set; }
	}

	#endregion
	#region Entitlement Content (Transform)

	/// <summary>
	///	Content configuration applied to source entitlements of a <see cref="Connector"/> whose <see cref="Connector.SyncType"/> is <see cref="ConnectorSyncType.Transform"/>.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorEntitlementTransform
	{

		/// <summary>
		///	Name of entitlement.
		///	<remarks>
		///		Example: SQL - Apps - Launcher - Categorized/Report Generator - Approve-Deny
		///	</remarks>
		/// </summary>
		[RestProperty(Required = true, Nullable = false)]
		public String Name { get; set; }

		/// <summary>
		///	Regular expression to evaluate against source entitlement identity.
		///	<remarks>
		///		Example: CN=launcher\.([0-9a-zA-Z_]+)\.(packaged|wrapped|basic|premium)\.(official|categorized)\.test\.apply\.approver,(.+)
		///	</remarks>
		/// </summary>
		[RestProperty(Required = true, Nullable = false)]
		public String Regex { get; set; }

		/// <summary>
		///	Transposes regular expression capture groups, XPath functions, ADAPI functions, ADSI functions etc.
		///	<remarks>
		///		Example: ${1}.${2}.${3}.${4}
		///	</remarks>
		/// </summary>
		[RestProperty(Required = true, Nullable = false)]
		public String Result { get; set; }

		/// <summary>
		///	Publish of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty]
		public PackageEntitlementPublish? Publish { get; set; }

		/// <summary>
		///	Stage of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty]
		public PackageEntitlementStage? Stage { get; set; }

		/// <summary>
		///	Event configuration of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty]
		public PackageEntitlementEvent[] Events { get; set; }

		/// <summary>
		///	Icons of entitlement that is used during liquidation record population.
		/// </summary>
		[RestProperty]
		public PackageEntitlementIcons Icons { get; set; }

		/// <summary>
		///	Indicates if the entitlement is an approver entitlement.
		/// </summary>
		[RestProperty]
		public Boolean? Approver { get; set; }
	}

	#endregion
	#region Enitlements

	/// <summary>
	///	Entitlements collection of a <see cref="Package"/> when the <see cref="Package"/>'s <see cref="Connector" /> has entitlement content config.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorEntitlements
	{

		/// <summary>
		///	Indicates if the entitlements are enabled; otherwise disabled.
		/// </summary>
		[RestProperty]
		public Boolean Enabled { get; set; }

		/// <summary>
		///	Indicates if the entitlements are synchronized.
		/// </summary>
		[RestProperty]
		public Boolean Synchronize { get; set; }

		/// <summary>
		///	Indicates if the entitlements are transformed during entitlement synchronization; otherwise off.
		/// </summary>
		[RestProperty]
		public Boolean Transform { get; set; }

		/// <summary>
		///	Indicates if the entitlements are written to each package contained by the connector in their current state.
		/// </summary>
		[RestProperty]
		public Boolean Static { get; set; }

		/// <summary>
		///	Represents the configuration of entitlement transform process.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public ConnectorEntitlementTransform[] Transforms { get; set; } = new ConnectorEntitlementTransform[0];

		/// <summary>
		///	Represents the configuration of entitlements.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public ConnectorEntitlementStatic[] Entitlements { get; set; } = new ConnectorEntitlementStatic[0];
	}

	#endregion

	#endregion

	/* SNAPSHOT */
	#region [ Snapshot ]

	#region Snapshot Staging

	/// <summary>
	///	Configuration for package snapshot staging.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorSnapshotStaging
	{

		/// <summary>
		///	Source stage of package content to be staged.
		/// </summary>
		[RestProperty]
		public PackageEntitlementStage Source { get; set; } = PackageEntitlementStage.Production;

		/// <summary>
		///	Destination stage of package content to be staged.
		/// </summary>
		[RestProperty]
		public PackageEntitlementStage Destination { get; set; } = PackageEntitlementStage.Development;
	}

	#endregion
	#region Snapshot Retention

	/// <summary>
	///	Configuration for package snapshot retention.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorSnapshotRetention
	{
		/// <summary>
		///	Indicates if snapshot retention is enabled, meaning it will create and remove snapshots based on configuration parameters; otherwise will not retain any snapshots.
		/// </summary>
		[RestProperty]
		public Boolean Enabled { get; set; }

		/// <summary>
		///	Period in DAYS before creating a new snapshot.
		/// </summary>
		[RestProperty]
		public Int32? Expires { get; set; }

		/// <summary>
		///	Maximum amount of snapshots to keep.
		/// </summary>
		[RestProperty]
		public Int32? Count { get; set; }
	}

	#endregion
	#region Snapshots

	/// <summary>
	///	Snapshot configuration of a <see cref="Connector" />.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorSnapshots
	{

		/// <summary>
		///	Configuration for snapshot staging.
		/// </summary>
		[RestProperty(Nullable = false)]
		public ConnectorSnapshotStaging Staging { get; set; } = new ConnectorSnapshotStaging();

		/// <summary>
		///	Configuration for snapshot retention.
		/// </summary>
		[RestProperty(Nullable = false)]
		public ConnectorSnapshotRetention Retention { get; set; } = new ConnectorSnapshotRetention();
	}

	#endregion

	#endregion

	#region [ Catalog ]
	#region Publishing

	/// <summary>
	///	Configuration for package publishing.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource]
	public class ConnectorCatalogPublishing
	{
		/// <summary>
		///	Indicates if publishing is enabled meaning it will push packages to the configured <see cref="Feed"/>; otherwise will not publish packages to the <see cref="Catalog"/>.
		/// </summary>
		[RestProperty]
		public Boolean Enabled { get; set; }
	}

	#endregion
	#endregion
}
