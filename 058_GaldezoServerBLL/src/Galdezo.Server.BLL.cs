/*
 * Holds the shared vocabulary of the server business layer: enums for states, platforms, events
 * and connector options, the permission verb strings in Authorization, and the interfaces entities
 * implement. IEntity links an entity to its Parent and its AuthorizationType, and returns the
 * policies in effect for an EnvironmentContext down to a chosen EffectiveDepth. The IEntity*
 * interfaces mark single properties for the REST layer. Several enums set explicit values or skip
 * numbers, so the numbers, not the declaration order, define each member.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
	public enum AgentContentServerAuth
	{
		None,
		ContentToken
	}

	public enum AgentFormat
	{
		WindowsInstaller,
		WindowsExecutable
	}

	public enum AgentPlatform
	{
		Windows,
		MacOS
	}

	public enum ApprovalState
	{
		Pending,
		Rejected,
		Accepted
	}

	public enum AuthenticationMethod
	{
		Login,
		HTTP,
		NTLM,
		Federated,
		TokenExchange
	}

	public enum AuthenticatorAuthType
	{
		/// <summary>
		/// Challange and Challenge both equal 0, so they compare equal, and OTP follows as 1.
		/// </summary>
		Challange,
		Challenge = 0,
		OTP
	}

	public enum AuthenticatorResult
	{
		Accepted,
		Rejected,
		Challenge,
		Failed,
		/// <summary>
		/// The explicit 100 keeps this result apart from the sequential outcomes 0 to 3.
		/// </summary>
		PasswordRequired = 100
	}

	public static class Authorization
	{
		public const string Add = "add";

		public const string Remove = "remove";

		public const string Create = "create";

		/// <summary>
		/// View's string is "read", not "view", so match on the constant and not on the member
		/// name.
		/// </summary>
		public const string View = "read";

		public const string Update = "update";

		public const string Delete = "delete";
	}

	[Flags]
	public enum AuthorizationType
	{
		/// <summary>
		/// Self, Parent and Depth are single bits and can be combined, for example Self | Parent =
		/// 3.
		/// </summary>
		None = 0,
		Self = 1,
		Parent = 2,
		Depth = 4,
		/// <summary>A variable set of one entity: authorized on itself.</summary>
		Base = Self,
		/// <summary>A variable set adopted from its parents: authorized through its parent.</summary>
		Adopt = Parent
	}

	public enum BrowserType
	{
		Default,
		InternetExplorer,
		Firefox,
		Chrome,
		Opera,
		Edge,
		Safari
	}

	public enum CatalogItemState
	{
		Pending,
		Rejected,
		Available,
		Approval,
		Active
	}

	public enum ConnectorMethod
	{
		Ondemand,
		Synchronize
	}

	public enum ConnectorPackageType
	{
		Default,
		Managed,
		Unmanaged
	}

	public enum ConnectorScheduleType
	{
		CheckForUpdates,
		/// <summary>
		/// No member has the value 1: the values are 0, 2, 3 and 4, since the last two continue
		/// from ApplyUpdates.
		/// </summary>
		ApplyUpdates = 2,
		synchronizeUpdates,
		synchronize
	}

	public enum ConnectorSyncProfilePropertyType
	{
		Source,
		Target,
		Fixed
	}

	public enum ContentState
	{
		Download,
		Downloading,
		Available,
		Delete,
		Deleting,
		/// <summary>
		/// Values 0 to 4 match the same-named members of Galdezo.Satellite.RPC.ContentState, but 5
		/// is Processing here and Unavailable there, so a numeric cast turns one into the other.
		/// </summary>
		Processing
	}

	public enum ContextType
	{
		Script,
		Filter
	}

	public enum CredentialState
	{
		Available,
		Required
	}

	[Flags]
	public enum CredentialTemplateFields
	{
		Username = 1,
		Password = 2
	}

	public enum CredentialType
	{
		Static,
		Template
	}

	public enum CredentialVerify
	{
		Disabled,
		IdentitySource
	}

	public enum DeploymentActionType
	{
		Package
	}

	public enum DevicePlatformArchitecture
	{
		Unknown,
		x86,
		x64,
		ARM,
		ARM64
	}

	public enum DevicePlatformOS
	{
		Unknown,
		Windows,
		Linux,
		macOS,
		iOS,
		Android,
		WindowsPhone
	}

	public enum DevicePlatformType
	{
		Unknown,
		Workstation,
		Server,
		ThinClient,
		Phone,
		Tablet
	}

	public enum DirectStorageAccess
	{
		Disabled,
		Agent,
		Server,
		All
	}

	public enum EffectiveDepth
	{
		Self = 0,
		Parent = 1,
		Top = 255
	}

	[Flags]
	public enum EntityRefType : ushort
	{
		Minimal = 0,
		Name = 1,
		Icon = 2,
		/// <summary>
		/// Full is ushort.MaxValue (65535), with every bit set, so it includes Name and Icon.
		/// </summary>
		Full = ushort.MaxValue
	}

	public enum EnvironmentType
	{
		Web,
		Agent,
		API,
		Connector,
		None
	}

	public enum EventStatus
	{
		Success,
		Failed,
		Denied,
		Information,
		Warning
	}

	public enum EventType
	{
		UserLogin,
		/// <summary>
		/// Numbering skips 1 and 7: after DistributePackage = 2 the next four take 3 to 6, and
		/// RepairPackage is fixed at 8.
		/// </summary>
		DistributePackage = 2,
		LaunchPackage,
		InstallPackage,
		UninstallPackage,
		UserLogoff,
		RepairPackage = 8
	}

	public interface IEntity
	{
		string ID { get; }

		IEntity Parent { get; }

		AuthorizationType Authorization { get; }

		T Find<T>() where T : class, IEntity;

		IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior);
	}

	[RestResource]
	public interface IEntityArchive
	{
		[RestProperty]
		bool Archived { get; }
	}

	[RestResource]
	public interface IEntityIcon
	{
		[RestProperty]
		Content Icon { get; }
	}

	[RestResource]
	public interface IEntityName
	{
		[RestProperty]
		string Name { get; }
	}

	public interface IEntityTags
	{
		EntityTags Tags { get; }
	}

	[Flags]
	public enum IdentityRefType : ushort
	{
		Minimal = 0,
		Name = 1,
		DisplayName = 2,
		/// <summary>
		/// Full is 65535 with every bit set, so it covers both Name and DisplayName.
		/// </summary>
		Full = ushort.MaxValue
	}

	public enum LicenseType
	{
		Perpetual,
		SubscriptionMonthly,
		SubscriptionAnnual
	}

	/// <summary>
	/// Which snapshot a connector synchronization updates.
	/// </summary>
	internal enum SnapshotOption
	{
		Previous
	}

	/// <summary>
	/// How a connector synchronization takes the values of a snapshot; the default one takes them from the source.
	/// </summary>
	internal enum SnapshotStrategy
	{
	}

	/// <summary>
	/// How a connector synchronizes the catalog.
	/// </summary>
	internal enum ConnectorCatalogSync
	{
		Full
	}
}
